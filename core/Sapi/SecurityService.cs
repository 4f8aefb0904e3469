/*
 * Talks to the service's session endpoints on pool threads. LoginAsync stores the new session id
 * in the configuration, and every later call reads that id back from there. Calls other than login
 * go to the server recorded by the last successful login, falling back to the configured base URL.
 * Login and logoff broadcast UserLoggedIn and UserLoggedOff through the broker after the
 * configuration is updated. ToLoginResult turns refused logins into LoginResult flags and is
 * shared with WassupService.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Topics.Radical.ComponentModel.Messaging;
using VELNORA.Helpers;
using VELNORA.Messaging;

namespace VELNORA.ComponentModel
{
    /// <summary>
    /// The SAPI session: login (password or OAuth2 access token), logoff, server and account information,
    /// profile properties and sync reports.
    /// </summary>
    public class SecurityService : ISecurityService
    {
        private static readonly TraceSource Logger = Tracing.GetDefaultSource();
        private readonly IApplicationConfiguration configuration;
        private readonly IMessageBroker broker;
        private readonly Rest rest;
        /// <summary>
        /// Set only after a login succeeds, so a refused login leaves later calls pointed at the
        /// previous server.
        /// </summary>
        private string server;

        public SecurityService(IApplicationConfiguration configuration, IMessageBroker broker)
        {
            this.configuration = configuration;
            this.broker = broker;
            this.rest = new Rest(configuration);
        }

        public event EventHandler<GetServerInformationCompletedEventArgs> GetServerInformation_Completed;

        /// <summary>
        /// The server of the last login, else the configured one.
        /// </summary>
        private string Server
        {
            get { return string.IsNullOrEmpty(this.server) ? this.configuration.ServiceBaseUrl : this.server; }
        }

        public Task<LoginResult> LoginAsync(string server, string username, string password)
        {
            // The same login, without proxy credentials.
            return this.LoginAsync(server, username, password, "", "");
        }

        /// <summary>
        /// Opens a session. An empty user name logs in with the configured OAuth2 access token. An error answer
        /// gives an unsuccessful result; no answer at all faults the task.
        /// </summary>
        public Task<LoginResult> LoginAsync(string server, string username, string password, string proxyUser, string proxyPassword)
        {
            return Task.Run(() =>
            {
                // The given server is used here; Server only changes once this login succeeds.
                var uri = Rest.Combine(server, "sapi/login");
                var request = this.rest.CreateHttpRequest(uri, "POST", proxyUser, proxyPassword, null);
                // With an empty user name and a configured access token, the bearer header carries
                // the login; the form below is still sent, with whatever user name and password
                // were passed.
                if (string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(this.configuration.AccessToken))
                {
                    request.Headers[HttpRequestHeader.Authorization] = "Bearer " + this.configuration.AccessToken;
                }

                try
                {
                    Rest.WriteBody(request, Rest.FormContentType, Encoding.UTF8.GetBytes(Rest.Form("username", username, "password", password)));
                    var json = Rest.GetJson(request);
                    // The session id is stored before the broadcast, so UserLoggedIn handlers
                    // already find the new session in the configuration.
                    this.server = server;
                    this.configuration.SessionId = Rest.GetString(json, "sessionId");
                    this.broker.Broadcast(this, new UserLoggedIn());
                    return new LoginResult { Succedeed = true };
                }
                catch (WebException ex) when (Rest.StatusOf(ex) != null)
                {
                    var status = Rest.StatusOf(ex).Value;
                    Logger.TraceEvent(TraceEventType.Warning, 0, "SAPI login refused: {0}", status);
                    if (status == HttpStatusCode.ExpectationFailed)
                    {
                        // On 417, the Expect: 100-continue handshake is switched off process-wide
                        // and for this server's service point, so later requests go without it;
                        // the result still reports ExpectationFailed.
                        ServicePointManager.Expect100Continue = false;
                        request.ServicePoint.Expect100Continue = false;
                    }

                    return ToLoginResult(ex);
                }
            });
        }

        /// <summary>
        /// The result of a refused login (also used by the Wassup login).
        /// </summary>
        internal static LoginResult ToLoginResult(WebException ex)
        {
            // Value is read unguarded, and both callers pass only exceptions that their filters
            // matched with a status. Each flag tests one status, so a 402 answer sets
            // PaymentRequired and leaves the other three false.
            var status = Rest.StatusOf(ex).Value;
            return new LoginResult
            {
                Error = ex,
                ServerErrorCode = Rest.ErrorCodeOf(ex),
                PaymentRequired = status == HttpStatusCode.PaymentRequired,
                Forbidden = status == HttpStatusCode.Forbidden,
                ProxyCredentialRequired = status == HttpStatusCode.ProxyAuthenticationRequired,
                ExpectationFailed = status == HttpStatusCode.ExpectationFailed
            };
        }

        /// <summary>
        /// Ends the session, at the server if it answers, and always here.
        /// </summary>
        public Task LogoffAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    var request = this.rest.CreatePostHttpRequest(Rest.Combine(this.Server, "sapi/logout"), Rest.FormContentType, "", "", "", this.configuration.SessionId);
                    Rest.Send(request).Close();
                }
                catch (Exception ex)
                {
                    Logger.TraceEvent(TraceEventType.Warning, 0, "SAPI logout: {0}", ex.Message);
                }

                this.configuration.SessionId = "";
                this.configuration.IsLoggedIn = false;
                this.broker.Broadcast(this, new UserLoggedOff());
            });
        }

        /// <summary>
        /// Asks the server's SAPI version. The task faults when it fails; GetServerInformation_Completed is raised
        /// either way (on the caller's synchronization context), with the WebException as Error when it failed.
        /// </summary>
        public Task<ServerInformation> GetServerInformation(string proxyUser, string proxyPassword)
        {
            // Created on the calling thread, so the completion event is posted to that thread's
            // synchronization context rather than to the pool thread.
            var operation = AsyncOperationManager.CreateOperation(null);
            return Task.Run(() =>
            {
                var information = new ServerInformation();
                try
                {
                    var request = this.rest.CreateHttpRequest(Rest.Combine(this.Server, "sapi/system/information"), "GET", proxyUser, proxyPassword, null);
                    var json = Rest.GetJson(request);
                    information.ServerSapiVersion = Convert.ToInt32(json["sapiVersion"]);
                }
                catch (Exception ex)
                {
                    // Any failure, including a missing or unconvertible sapiVersion, is kept as
                    // Error instead of leaving the method.
                    information.Error = ex;
                }

                // The event is posted before the rethrow below, so subscribers hear about failures
                // as well as successes.
                operation.PostOperationCompleted(_ =>
                {
                    var handler = this.GetServerInformation_Completed;
                    if (handler != null)
                    {
                        handler(this, new GetServerInformationCompletedEventArgs(information));
                    }
                }, null);

                if (information.Error != null)
                {
                    throw information.Error;
                }

                return information;
            });
        }

        public Task<UserAccountInfo> GetUserAccountInfo()
        {
            return Task.Run(() =>
            {
                // There is no catch: a refused or unanswered call faults the task.
                var json = Rest.GetJson(this.CreateSessionRequest("sapi/user/account", "GET"));
                return new UserAccountInfo
                {
                    Userid = Rest.GetString(json, "userid"),
                    Firstname = Rest.GetString(json, "firstname"),
                    Lastname = Rest.GetString(json, "lastname")
                };
            });
        }

        /// <summary>
        /// The property's value, "" when it is not set.
        /// </summary>
        public Task<string> GetProfileProperty(string propertyName)
        {
            return Task.Run(() =>
            {
                try
                {
                    // The name is escaped into one path segment, so "a/b" becomes "a%2Fb" rather
                    // than a deeper path.
                    var json = Rest.GetJson(this.CreateSessionRequest("sapi/user/profile/" + Uri.EscapeDataString(propertyName), "GET"));
                    return Rest.GetString(json, "value") ?? "";
                }
                catch (WebException ex) when (Rest.StatusOf(ex) == HttpStatusCode.NotFound)
                {
                    return "";
                }
            });
        }

        /// <summary>
        /// True when the server stored the value, false when it refused it.
        /// </summary>
        public Task<bool> UpdateProfileProperty(string propertyName, string value)
        {
            return Task.Run(() =>
            {
                var uri = Rest.Combine(this.Server, "sapi/user/profile/" + Uri.EscapeDataString(propertyName));
                try
                {
                    // The response body is read only to complete the call; its content is not
                    // used.
                    Rest.GetJson(this.rest.CreatePostHttpRequest(uri, Rest.FormContentType, Rest.Form("value", value), "", "", this.configuration.SessionId));
                    return true;
                }
                catch (WebException ex) when (Rest.StatusOf(ex) != null)
                {
                    Logger.TraceEvent(TraceEventType.Warning, 0, "Profile property {0} not stored: {1}", propertyName, Rest.StatusOf(ex));
                    return false;
                }
            });
        }

        public Task SendReportAsync(string report)
        {
            return Task.Run(() =>
            {
                try
                {
                    var request = this.rest.CreatePostHttpRequest(Rest.Combine(this.Server, "sapi/report"), "text/plain; charset=utf-8", report, "", "", this.configuration.SessionId);
                    Rest.Send(request).Close();
                }
                catch (WebException ex)
                {
                    Logger.TraceEvent(TraceEventType.Warning, 0, "Sync report not sent: {0}", ex.Message);
                    // The exception is rethrown after logging, so callers see the task fault.
                    throw;
                }
            });
        }

        /// <summary>
        /// Targets Server and carries the stored session id, without proxy credentials.
        /// </summary>
        private HttpWebRequest CreateSessionRequest(string path, string method)
        {
            return this.rest.CreateHttpRequest(Rest.Combine(this.Server, path), method, "", "", this.configuration.SessionId);
        }
    }
}
