/*
 * Tests the OAuth2 client's token request against the test server's endpoints. SignIn posts the
 * authorize form directly and takes the code from the redirect. RequestAccessToken then exchanges
 * that code with the client id and secret sent in a header. The test waits up to five seconds for
 * the completion event before checking for a token and no error.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using VELNORA.ComponentModel;
using VELNORA.OAuth2;
using Xunit;

namespace VELNORA.Tests.Service
{
    public class Oauth2ServiceTests : ServiceTestContext
    {
        private const string RedirectUri = "http://127.0.0.1/oauth2/callback";

        [Fact]
        public void Client_id_and_secret_sent_in_the_header_get_a_token()
        {
            var oauth2 = new Oauth2Service(this.Configuration) { AddClientId_SecredId_in_header = true };
            AccessTokenResponse response = null;
            var done = new ManualResetEvent(false);
            oauth2.AccessTokenResponse_Completed += (s, e) =>
            {
                response = e.Response;
                done.Set();
            };

            oauth2.RequestAccessToken(this.SignIn(), "desktop", "s3", RedirectUri, "", "");

            Assert.True(done.WaitOne(5000));
            Assert.Null(response.Error);
            Assert.False(string.IsNullOrEmpty(response.AccessToken));
        }

        /// <summary>
        /// Posts the authorize form as the browser would and returns the code of the redirect.
        /// </summary>
        private string SignIn()
        {
            var request = (HttpWebRequest)WebRequest.Create(this.Url + "oauth2/authorize");
            request.Method = "POST";
            // Redirects are not followed so the Location header of the redirect itself can be
            // read.
            request.AllowAutoRedirect = false;
            request.ContentType = "application/x-www-form-urlencoded";
            var body = Encoding.UTF8.GetBytes("response_type=code&client_id=desktop&state=st4te&scope=sync&redirect_uri=" + Uri.EscapeDataString(RedirectUri) + "&username=alice&password=secret");
            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // The code is the fragment text after #code= up to the next &; for a fragment
                // #code=abc&state=st4te this gives abc.
                return new Uri(response.Headers[HttpResponseHeader.Location]).Fragment.Substring("#code=".Length).Split('&')[0];
            }
        }
    }
}
