/*
 * Performs the Wassup login against the given server, posting the user name and password as a
 * form. On success it stores the returned token in the configuration's WassupAuthToken.
 */
using System.Net;
using System.Threading.Tasks;
using VELNORA.Helpers;

namespace VELNORA.ComponentModel
{
    /// <summary>
    /// The Wassup login that precedes a SAPI login: its token lands in the configuration's WassupAuthToken.
    /// </summary>
    public class WassupService : IWassupService
    {
        private readonly IApplicationConfiguration configuration;
        private readonly Rest rest;

        public WassupService(IApplicationConfiguration configuration)
        {
            this.configuration = configuration;
            this.rest = new Rest(configuration);
        }

        public Task<LoginResult> LoginAsync(string server, string username, string password, string proxyUser, string proxyPassword)
        {
            return Task.Run(() =>
            {
                try
                {
                    // No session id accompanies this request; proxy credentials are passed
                    // through.
                    var request = this.rest.CreatePostHttpRequest(Rest.Combine(server, "wassup/login"), Rest.FormContentType, Rest.Form("username", username, "password", password), proxyUser, proxyPassword, null);
                    this.configuration.WassupAuthToken = Rest.GetString(Rest.GetJson(request), "token");
                    return new LoginResult { Succedeed = true };
                }
                catch (WebException ex) when (Rest.StatusOf(ex) != null)
                {
                    return SecurityService.ToLoginResult(ex);
                }
            });
        }
    }
}
