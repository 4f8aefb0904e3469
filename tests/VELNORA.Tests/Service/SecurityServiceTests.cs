/*
 * Checks three things about logins. A failed Wassup login reports server code 403. A successful
 * one leaves a token in the shared configuration. Once the account has a subscription, that token
 * logs the security service in as the same user.
 */
using System.Threading.Tasks;
using VELNORA.ComponentModel;
using Xunit;

namespace VELNORA.Tests.Service
{
    public class SecurityServiceTests : ServiceTestContext
    {
        private readonly SecurityService security;

        public SecurityServiceTests()
        {
            this.security = new SecurityService(this.Configuration, this.Broker);
        }

        [Fact]
        public async Task Wassup_token_logs_in_to_sapi()
        {
            var wassup = new WassupService(this.Configuration);
            var wrong = await wassup.LoginAsync(this.Url, "alice", "nope", "", "");
            Assert.False(wrong.Succedeed);
            Assert.Equal(403, wrong.ServerErrorCode);

            Assert.True((await wassup.LoginAsync(this.Url, "alice", "secret", "", "")).Succedeed);
            this.Server.GrantSubscription("alice");

            Assert.True((await this.security.LoginAsync(this.Url, this.Configuration.WassupAuthToken, "default", "", "")).Succedeed);
            // The account info names the user the token was issued for, which shows that the token
            // resolved to the right account.
            Assert.Equal("alice", (await this.security.GetUserAccountInfo()).Userid);
        }
    }
}
