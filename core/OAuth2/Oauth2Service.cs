using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using VELNORA.Helpers;
using VELNORA.OAuth2;
using VELNORA.Properties;

namespace VELNORA.ComponentModel
{
    /// <summary>
    /// The token side of the OAuth2 authorization-code flow: exchanges a code for tokens and revokes them.
    /// </summary>
    public class Oauth2Service : IOauth2Service
    {
        private readonly IApplicationConfiguration configuration;
        private readonly Rest rest;

        public Oauth2Service(IApplicationConfiguration configuration)
        {
            this.configuration = configuration;
            this.rest = new Rest(configuration);
        }

        public event EventHandler<AccessTokenResponseEventArgs> AccessTokenResponse_Completed;

        public bool EnableSSLCertificateCheck
        {
            get { return Settings.Default.OAuth2EnableSSLCertificateCheck; }
        }

        /// <summary>
        /// Sends the client certificate of Settings.OAuth2ClientCertificateFile (opened with ClientCertPasswd).
        /// </summary>
        public bool UseSSLClientCert { get; set; }

        public string ClientCertPasswd { get; set; }

        /// <summary>
        /// Sends the client id and secret as a Basic Authorization header instead of form fields.
        /// </summary>
        public bool AddClientId_SecredId_in_header { get; set; }

        /// <summary>
        /// Posts the code to the token URI (Settings.OAuth2TokenPath on the service URL) and raises
        /// AccessTokenResponse_Completed, on the caller's synchronization context, with the tokens or the error.
        /// </summary>
        public void RequestAccessToken(string authCode, string clientId, string clientSecret, string redirectUri, string proxyUser, string proxyPassword)
        {
            var operation = AsyncOperationManager.CreateOperation(null);
            Task.Run(() =>
            {
                var response = new AccessTokenResponse();
                try
                {
                    var uri = Rest.Combine(this.configuration.ServiceBaseUrl, Settings.Default.OAuth2TokenPath);
                    var request = this.CreateClientRequest(uri, clientId, clientSecret, proxyUser, proxyPassword);
                    var form = Rest.Form("grant_type", "authorization_code", "code", authCode, "redirect_uri", redirectUri);
                    if (!this.AddClientId_SecredId_in_header)
                    {
                        form += "&" + Rest.Form("client_id", clientId, "client_secret", clientSecret);
                    }

                    Rest.WriteBody(request, Rest.FormContentType, Encoding.UTF8.GetBytes(form));
                    var json = Rest.GetJson(request);
                    response.AccessToken = Rest.GetString(json, "access_token");
                    response.RefreshToken = Rest.GetString(json, "refresh_token");
                    response.ExpiresIn = Convert.ToInt32(Rest.GetString(json, "expires_in") ?? "0");
                    response.Scope = Rest.GetString(json, "scope");
                    response.LastRefreshDate = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    response.Error = ex;
                }

                operation.PostOperationCompleted(_ =>
                {
                    var handler = this.AccessTokenResponse_Completed;
                    if (handler != null)
                    {
                        handler(this, new AccessTokenResponseEventArgs(response));
                    }
                }, null);
            });
        }

        /// <summary>
        /// Revokes the token (and its pair) at <paramref name="revokeUri"/> (absolute, or relative to the service URL).
        /// </summary>
        public Task<RevokeAccessTokenResult> RevokeAccessToken(string revokeUri, string accessToken, string clientId, string clientSecret, string proxyUser, string proxyPassword)
        {
            return Task.Run(() =>
            {
                try
                {
                    var request = this.CreateClientRequest(Rest.Combine(this.configuration.ServiceBaseUrl, revokeUri), clientId, clientSecret, proxyUser, proxyPassword);
                    var form = Rest.Form("token", accessToken);
                    if (!this.AddClientId_SecredId_in_header)
                    {
                        form += "&" + Rest.Form("client_id", clientId, "client_secret", clientSecret);
                    }

                    Rest.WriteBody(request, Rest.FormContentType, Encoding.UTF8.GetBytes(form));
                    Rest.Send(request).Close();
                    return new RevokeAccessTokenResult { Succedeed = true };
                }
                catch (Exception ex)
                {
                    return new RevokeAccessTokenResult { Error = ex };
                }
            });
        }

        private HttpWebRequest CreateClientRequest(Uri uri, string clientId, string clientSecret, string proxyUser, string proxyPassword)
        {
            var request = this.rest.CreateHttpRequest(uri, "POST", proxyUser, proxyPassword, null);
            if (this.AddClientId_SecredId_in_header)
            {
                var pair = Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + clientSecret));
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + pair;
            }

            if (this.UseSSLClientCert)
            {
                var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Settings.Default.OAuth2ClientCertificateFile);
                request.ClientCertificates.Add(new X509Certificate2(file, this.ClientCertPasswd));
            }

            return request;
        }
    }
}
