/*
 * Posts a log archive to the service's sapi/logs endpoint under the current session and reports
 * the HTTP status the service answered. A null file is sent as an empty body.
 */
using System.Net;
using System.Threading.Tasks;
using VELNORA.Helpers;

namespace VELNORA.ComponentModel
{
    /// <summary>
    /// Uploads the zipped logs to the service.
    /// </summary>
    public class LogSenderService : ILogSenderService
    {
        private readonly IApplicationConfiguration configuration;
        private readonly Rest rest;

        public LogSenderService(IApplicationConfiguration configuration)
        {
            this.configuration = configuration;
            this.rest = new Rest(configuration);
        }

        public bool IsSendingLog { get; set; }

        /// <summary>
        /// The HTTP status the service answered; the task faults when no answer came.
        /// </summary>
        public Task<HttpStatusCode> SendFile(byte[] file)
        {
            return Task.Run(() =>
            {
                try
                {
                    // The request carries no proxy credentials and takes the session id from the
                    // configuration.
                    var request = this.rest.CreateHttpRequest(Rest.Combine(this.configuration.ServiceBaseUrl, "sapi/logs"), "POST", "", "", this.configuration.SessionId);
                    Rest.WriteBody(request, "application/zip", file ?? new byte[0]);
                    using (var response = (HttpWebResponse)Rest.Send(request))
                    {
                        return response.StatusCode;
                    }
                }
                catch (WebException ex) when (Rest.StatusOf(ex) != null)
                {
                    return Rest.StatusOf(ex).Value;
                }
            });
        }
    }
}
