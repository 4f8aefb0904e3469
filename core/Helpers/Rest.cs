using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using VELNORA.ComponentModel;

namespace VELNORA.Helpers
{
    /// <summary>
    /// Builds the HTTP requests to the service: proxy credentials, session header, body.
    /// </summary>
    public class Rest
    {
        public const string SessionHeader = "X-Sapi-Session";
        public const string FormContentType = "application/x-www-form-urlencoded";
        private const string ErrorCodeKey = "VELNORA.ErrorCode";

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private readonly IApplicationConfiguration configuration;

        public Rest(IApplicationConfiguration configuration)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// A POST request with its body already written. Without proxy credentials, the saved ones are used.
        /// </summary>
        public WebRequest CreatePostHttpRequest(Uri uri, string contentType, string body, string proxyUser, string proxyPassword, string sessionId)
        {
            var request = this.CreateHttpRequest(uri, "POST", proxyUser, proxyPassword, sessionId);
            WriteBody(request, contentType, Encoding.UTF8.GetBytes(body ?? ""));
            return request;
        }

        internal HttpWebRequest CreateHttpRequest(Uri uri, string method, string proxyUser, string proxyPassword, string sessionId)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.Accept = "application/json";

            if (string.IsNullOrEmpty(proxyUser))
            {
                proxyUser = this.configuration.UsernameProxy;
                proxyPassword = this.configuration.PasswordProxy;
            }

            if (!string.IsNullOrEmpty(proxyUser))
            {
                var proxy = WebRequest.GetSystemWebProxy();
                proxy.Credentials = new NetworkCredential(proxyUser, proxyPassword);
                request.Proxy = proxy;
            }

            if (!string.IsNullOrEmpty(sessionId))
            {
                request.Headers[SessionHeader] = sessionId;
            }

            return request;
        }

        internal static void WriteBody(HttpWebRequest request, string contentType, byte[] body)
        {
            if (!string.IsNullOrEmpty(contentType))
            {
                request.ContentType = contentType;
            }

            request.ContentLength = body.Length;
            if (body.Length > 0)
            {
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
        }

        /// <summary>
        /// The address of a call: <paramref name="path"/> relative to the service URL (or an absolute URL).
        /// </summary>
        internal static Uri Combine(string baseUrl, string path)
        {
            if (!baseUrl.EndsWith("/"))
            {
                baseUrl += "/";
            }

            return new Uri(new Uri(baseUrl), path);
        }

        /// <summary>
        /// A form body from name/value pairs.
        /// </summary>
        internal static string Form(params string[] namesAndValues)
        {
            var pairs = new List<string>();
            for (var i = 0; i < namesAndValues.Length; i += 2)
            {
                pairs.Add(Uri.EscapeDataString(namesAndValues[i]) + "=" + Uri.EscapeDataString(namesAndValues[i + 1] ?? ""));
            }

            return string.Join("&", pairs);
        }

        /// <summary>
        /// Sends the request. An error status throws the WebException, its answer closed (the status can
        /// still be read) and the service's error code from its body kept for ErrorCodeOf.
        /// </summary>
        internal static WebResponse Send(WebRequest request)
        {
            try
            {
                return request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                try
                {
                    using (var reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                    {
                        var json = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                        int code;
                        if (json != null && int.TryParse(GetString(json, "code"), out code))
                        {
                            ex.Data[ErrorCodeKey] = code;
                        }
                    }
                }
                catch (Exception)
                {
                    // No readable error body: the HTTP status is the code.
                }

                ex.Response.Close();
                throw;
            }
        }

        /// <summary>
        /// Sends the request and reads its JSON answer; an error status throws as Send does.
        /// </summary>
        internal static Dictionary<string, object> GetJson(WebRequest request)
        {
            using (var response = Send(request))
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                var text = reader.ReadToEnd();
                return text.Length == 0 ? new Dictionary<string, object>() : Json.Deserialize<Dictionary<string, object>>(text);
            }
        }

        internal static string GetString(Dictionary<string, object> json, string name)
        {
            object value;
            return json.TryGetValue(name, out value) && value != null ? Convert.ToString(value) : null;
        }

        /// <summary>
        /// The HTTP status of a failed call, or null when no answer came.
        /// </summary>
        internal static HttpStatusCode? StatusOf(WebException ex)
        {
            var response = ex.Response as HttpWebResponse;
            return response == null ? (HttpStatusCode?)null : response.StatusCode;
        }

        /// <summary>
        /// The error code of a failed call: the service's code from the error body, else the HTTP status, else -1.
        /// </summary>
        internal static int ErrorCodeOf(WebException ex)
        {
            var status = StatusOf(ex);
            return status == null ? -1 : (ex.Data[ErrorCodeKey] as int?) ?? (int)status.Value;
        }
    }
}
