/*
 * Appends a server-configuration section to the log headers: the login and token URIs derived from
 * the configured base URL, whether the token endpoint's certificate is checked, and whether a
 * session is open.
 */
using System.Text;
using VELNORA.Helpers;
using VELNORA.Properties;

namespace VELNORA.ComponentModel
{
    /// <summary>
    /// How the client reaches the service, for the headers of the troubleshooting log.
    /// </summary>
    public class ServerConfiguration : IServerConfiguration
    {
        private readonly IApplicationConfiguration configuration;

        public ServerConfiguration(IApplicationConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public void GenerateLogHeaders(StringBuilder sb)
        {
            sb.AppendLine("******************** SERVER CONFIGURATION ******************");
            sb.AppendLine(string.Format("SapiLoginUri: {0}", Rest.Combine(this.configuration.ServiceBaseUrl, "sapi/login")));
            // The token path comes from application settings and is combined with the same base
            // URL as the login URI.
            sb.AppendLine(string.Format("OAuth2TokenUri: {0}", Rest.Combine(this.configuration.ServiceBaseUrl, Settings.Default.OAuth2TokenPath)));
            sb.AppendLine(string.Format("OAuth2SSLCertificateCheck: {0}", Settings.Default.OAuth2EnableSSLCertificateCheck));
            // Only the presence of a session id is written, never its value.
            sb.AppendLine(string.Format("SessionOpen: {0}", string.IsNullOrEmpty(this.configuration.SessionId) ? "no" : "yes"));
        }
    }
}
