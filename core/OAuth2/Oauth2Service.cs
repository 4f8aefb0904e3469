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
                    var form = Rest.Form("grant_type", "authorization_code", "code", authCode, "redirect_uri", redirectUri);
                    var json = Rest.GetJson(this.CreateClientRequest(Settings.Default.OAuth2TokenPath, form, clientId, clientSecret, proxyUser, proxyPassword));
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
                    Rest.Send(this.CreateClientRequest(revokeUri, Rest.Form("token", accessToken), clientId, clientSecret, proxyUser, proxyPassword)).Close();
                    return new RevokeAccessTokenResult { Succedeed = true };
                }
                catch (Exception ex)
                {
                    return new RevokeAccessTokenResult { Error = ex };
                }
            });
        }

        /// <summary>
        /// A POST of the form to <paramref name="path"/> (relative to the service URL, or absolute), with the
        /// client id and secret as a Basic header or form fields, and the client certificate when asked.
        /// </summary>
        private HttpWebRequest CreateClientRequest(string path, string form, string clientId, string clientSecret, string proxyUser, string proxyPassword)
        {
            var request = this.rest.CreateHttpRequest(Rest.Combine(this.configuration.ServiceBaseUrl, path), "POST", proxyUser, proxyPassword, null);
            if (this.AddClientId_SecredId_in_header)
            {
                var pair = Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + clientSecret));
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + pair;
            }
            else
            {
                form += "&" + Rest.Form("client_id", clientId, "client_secret", clientSecret);
            }

            if (this.UseSSLClientCert)
            {
                var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Settings.Default.OAuth2ClientCertificateFile);
                request.ClientCertificates.Add(new X509Certificate2(file, this.ClientCertPasswd));
            }

            Rest.WriteBody(request, Rest.FormContentType, Encoding.UTF8.GetBytes(form));
            return request;
        }
    }
}
