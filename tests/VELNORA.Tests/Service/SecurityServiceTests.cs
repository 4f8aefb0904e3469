using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VELNORA.ComponentModel;
using VELNORA.Messaging;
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
        public async Task Login_refuses_a_wrong_password_and_an_account_without_subscription()
        {
            var wrong = await this.security.LoginAsync(this.Url, "alice", "nope", "", "");
            Assert.False(wrong.Succedeed);
            Assert.Equal(401, wrong.ServerErrorCode);

            var unpaid = await this.security.LoginAsync(this.Url, "alice", "secret", "", "");
            Assert.False(unpaid.Succedeed);
            Assert.True(unpaid.PaymentRequired);
            Assert.Equal(402, unpaid.ServerErrorCode);
            Assert.Equal(HttpStatusCode.PaymentRequired, ((HttpWebResponse)((WebException)unpaid.Error).Response).StatusCode);
            Assert.Empty(this.Broker.Messages);
        }

        [Fact]
        public async Task Login_opens_a_session_that_logoff_ends()
        {
            this.Server.GrantSubscription("alice");

            var login = await this.security.LoginAsync(this.Url, "alice", "secret", "", "");

            Assert.True(login.Succedeed);
            Assert.Equal(-1, login.ServerErrorCode);
            Assert.False(string.IsNullOrEmpty(this.Configuration.SessionId));
            Assert.IsType<UserLoggedIn>(this.Broker.Messages.Single());
            Assert.Equal("alice", (await this.security.GetUserAccountInfo()).Userid);

            this.Configuration.IsLoggedIn = true;
            await this.security.LogoffAsync();

            Assert.Equal("", this.Configuration.SessionId);
            Assert.False(this.Configuration.IsLoggedIn);
            Assert.IsType<UserLoggedOff>(this.Broker.Messages.Last());
            var ex = await Assert.ThrowsAsync<WebException>(() => this.security.GetUserAccountInfo());
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)ex.Response).StatusCode);
        }

        [Fact]
        public async Task Server_information_comes_as_task_and_event()
        {
            ServerInformation raised = null;
            var done = new ManualResetEvent(false);
            this.security.GetServerInformation_Completed += (s, e) =>
            {
                raised = e.ServerInformation;
                done.Set();
            };

            var information = await this.security.GetServerInformation("", "");

            Assert.True(done.WaitOne(5000));
            Assert.Equal(SapiServer.Server.SapiVersion, information.ServerSapiVersion);
            Assert.Null(raised.Error);
            Assert.Equal(information.ServerSapiVersion, raised.ServerSapiVersion);
        }

        [Fact]
        public async Task Profile_properties_round_trip_and_name_the_account()
        {
            this.Server.GrantSubscription("alice");
            Assert.True((await this.security.LoginAsync(this.Url, "alice", "secret")).Succedeed);

            Assert.Equal("", (await this.security.GetProfileProperty("tc_accepted")));
            Assert.True((await this.security.UpdateProfileProperty("tc_accepted", "1000")));
            Assert.True((await this.security.UpdateProfileProperty("firstname", "Alice")));
            Assert.True((await this.security.UpdateProfileProperty("lastname", "Liddell & Co")));

            Assert.Equal("1000", (await new SecurityService(this.Configuration, this.Broker).GetProfileProperty("tc_accepted")));
            var account = await this.security.GetUserAccountInfo();
            Assert.Equal("Alice", account.Firstname);
            Assert.Equal("Liddell & Co", account.Lastname);
        }

        [Fact]
        public async Task Report_and_log_upload_arrive_in_the_data_folder()
        {
            var logSender = new LogSenderService(this.Configuration);
            var zip = new byte[] { 0x50, 0x4b, 3, 4, 1, 2, 3 };
            Assert.Equal(HttpStatusCode.Unauthorized, (await logSender.SendFile(zip)));

            this.Server.GrantSubscription("alice");
            Assert.True((await this.security.LoginAsync(this.Url, "alice", "secret")).Succedeed);
            await this.security.SendReportAsync("status = Completed");
            Assert.Equal(HttpStatusCode.OK, (await logSender.SendFile(zip)));

            Assert.Equal("status = Completed", File.ReadAllText(this.StoredFiles("reports").Single(), Encoding.UTF8));
            Assert.Equal(zip, File.ReadAllBytes(this.StoredFiles("logs").Single()));
        }

        [Fact]
        public async Task Wassup_token_logs_in_to_sapi_once()
        {
            var wassup = new WassupService(this.Configuration);
            var wrong = await wassup.LoginAsync(this.Url, "alice", "nope", "", "");
            Assert.False(wrong.Succedeed);
            Assert.Equal(403, wrong.ServerErrorCode);

            Assert.True((await wassup.LoginAsync(this.Url, "alice", "secret", "", "")).Succedeed);
            this.Server.GrantSubscription("alice");
            var token = this.Configuration.WassupAuthToken;

            Assert.True((await this.security.LoginAsync(this.Url, token, "default", "", "")).Succedeed);
            Assert.Equal("alice", (await this.security.GetUserAccountInfo()).Userid);
            Assert.Equal(401, (await this.security.LoginAsync(this.Url, token, "default", "", "")).ServerErrorCode);
        }
    }
}
