using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VELNORA.ComponentModel;
using VELNORA.OAuth2;
using Xunit;

namespace VELNORA.Tests.Service
{
    public class Oauth2ServiceTests : ServiceTestContext
    {
        private const string RedirectUri = "http://127.0.0.1/oauth2/callback";

        [Fact]
        public async Task Code_becomes_a_token_that_logs_in_until_revoked()
        {
            var oauth2 = new Oauth2Service(this.Configuration);
            var security = new SecurityService(this.Configuration, this.Broker);
            this.Server.GrantSubscription("alice");

            Assert.Null(this.RequestToken(oauth2, this.SignIn("secret")).Error);
            var wrongCode = this.RequestToken(oauth2, "unknown");
            Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)((WebException)wrongCode.Error).Response).StatusCode);

            oauth2.AddClientId_SecredId_in_header = true;
            var response = this.RequestToken(oauth2, this.SignIn("secret"));
            Assert.Null(response.Error);
            Assert.False(string.IsNullOrEmpty(response.RefreshToken));
            Assert.Equal(3600, response.ExpiresIn);
            Assert.Equal("sync", response.Scope);

            this.Configuration.AccessToken = response.AccessToken;
            Assert.True((await security.LoginAsync(this.Url, "", "")).Succedeed);

            var revoked = await oauth2.RevokeAccessToken(this.Url + "oauth2/revoke", response.AccessToken, "desktop", "s3", "", "");
            Assert.True(revoked.Succedeed);
            Assert.Equal(401, (await security.LoginAsync(this.Url, "", "")).ServerErrorCode);
        }

        private AccessTokenResponse RequestToken(Oauth2Service oauth2, string code)
        {
            AccessTokenResponse response = null;
            var done = new ManualResetEvent(false);
            EventHandler<AccessTokenResponseEventArgs> handler = (s, e) =>
            {
                response = e.Response;
                done.Set();
            };
            oauth2.AccessTokenResponse_Completed += handler;
            oauth2.RequestAccessToken(code, "desktop", "s3", RedirectUri, "", "");
            Assert.True(done.WaitOne(5000));
            oauth2.AccessTokenResponse_Completed -= handler;
            return response;
        }

        /// <summary>
        /// Posts the authorize form as the browser would and returns the code of the redirect.
        /// </summary>
        private string SignIn(string password)
        {
            using (var response = this.Post("oauth2/authorize", this.SignInForm(password)))
            {
                Assert.Equal(HttpStatusCode.Found, response.StatusCode);
                var location = new Uri(response.Headers[HttpResponseHeader.Location]);
                Assert.Equal(RedirectUri, location.GetLeftPart(UriPartial.Path));
                Assert.EndsWith("&state=st4te", location.Fragment);
                return location.Fragment.Substring("#code=".Length).Split('&')[0];
            }
        }

        private string SignInForm(string password)
        {
            return "response_type=code&client_id=desktop&state=st4te&scope=sync&redirect_uri=" + Uri.EscapeDataString(RedirectUri) + "&username=alice&password=" + password;
        }

        private HttpWebResponse Post(string path, string form)
        {
            var request = (HttpWebRequest)WebRequest.Create(this.Url + path);
            request.Method = "POST";
            request.AllowAutoRedirect = false;
            request.ContentType = "application/x-www-form-urlencoded";
            var body = Encoding.UTF8.GetBytes(form);
            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }

            return (HttpWebResponse)request.GetResponse();
        }
    }
}
