// Stand-in for the cloud service the VELNORA core talks to (SAPI, OAuth2, profile, reports, logs, items): it answers
// from the accounts and files in its data folder and from the sessions and tokens it issued itself.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace SapiServer
{
    /// <summary>
    /// The HTTP listener, its routes, the accounts file and the in-memory sessions.
    /// </summary>
    public partial class Server
    {
        private const string SessionHeader = "X-Sapi-Session";

        private readonly HttpListener listener;
        private readonly string basePath;
        private readonly List<Route> routes = new List<Route>();
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private readonly HashSet<string> subscriptions = new HashSet<string>();
        private Thread thread;

        public Server(string prefixUrl, string dataFolder)
        {
            if (!prefixUrl.EndsWith("/"))
            {
                prefixUrl += "/";
            }

            this.listener = new HttpListener();
            this.listener.Prefixes.Add(prefixUrl);
            this.basePath = new Uri(prefixUrl).AbsolutePath;
            this.DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(this.DataFolder);

            this.MapSapiRoutes();
            this.MapOAuth2Routes();
            this.MapItemRoutes();
        }

        /// <summary>
        /// Items.cs adds the item calls here with <see cref="Map"/>.
        /// </summary>
        partial void MapItemRoutes();

        public string DataFolder { get; private set; }

        private object SyncRoot { get; } = new object();

        public void Start()
        {
            this.listener.Start();
            this.thread = new Thread(this.Listen) { IsBackground = true, Name = "SapiServer" };
            this.thread.Start();
        }

        public void Stop()
        {
            this.listener.Close();
        }

        /// <summary>
        /// Adds the account to the accounts file, or changes its password.
        /// </summary>
        public void AddAccount(string user, string password)
        {
            lock (this.SyncRoot)
            {
                var accounts = this.ReadAccounts();
                accounts[user] = password;
                File.WriteAllLines(this.AccountsFile, accounts.Select(a => a.Key + "\t" + a.Value));
            }
        }

        /// <summary>
        /// Gives the account a subscription, in memory only, for this server's life.
        /// </summary>
        public void GrantSubscription(string user)
        {
            lock (this.SyncRoot)
            {
                this.subscriptions.Add(user);
            }
        }

        private void Map(string method, string path, Action<Call> handler)
        {
            this.routes.Add(new Route { Method = method, Path = path, Handler = handler });
        }

        /// <summary>
        /// Checks the session header and the subscription of its account; answers 401 or 402 itself when they fail.
        /// </summary>
        private bool Authorize(Call call)
        {
            Session session;
            lock (this.SyncRoot)
            {
                this.sessions.TryGetValue(call.Request.Headers[SessionHeader] ?? "", out session);
            }

            if (session == null)
            {
                call.Fail(401, "No valid session.");
                return false;
            }

            if (!this.HasSubscription(session.User))
            {
                call.Fail(402, "The account has no subscription.");
                return false;
            }

            call.User = session.User;
            return true;
        }

        /// <summary>
        /// The folder of one user's files of one kind (reports, logs, items...), created when missing.
        /// </summary>
        private string UserFolder(string area, string user)
        {
            var folder = Path.Combine(this.DataFolder, area, Uri.EscapeDataString(user));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private string AccountsFile
        {
            get { return Path.Combine(this.DataFolder, "accounts.txt"); }
        }

        private Dictionary<string, string> ReadAccounts()
        {
            var accounts = new Dictionary<string, string>();
            if (File.Exists(this.AccountsFile))
            {
                foreach (var line in File.ReadAllLines(this.AccountsFile))
                {
                    var tab = line.IndexOf('\t');
                    if (tab > 0)
                    {
                        accounts[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
                }
            }

            return accounts;
        }

        private bool CheckPassword(string user, string password)
        {
            if (string.IsNullOrEmpty(user))
            {
                return false;
            }

            lock (this.SyncRoot)
            {
                string stored;
                return this.ReadAccounts().TryGetValue(user, out stored) && stored == password;
            }
        }

        private bool HasSubscription(string user)
        {
            lock (this.SyncRoot)
            {
                return this.subscriptions.Contains(user);
            }
        }

        private string OpenSession(string user, string accessToken)
        {
            var id = NewToken();
            lock (this.SyncRoot)
            {
                this.sessions[id] = new Session { User = user, AccessToken = accessToken };
            }

            return id;
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                ThreadPool.QueueUserWorkItem(_ => this.Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var call = new Call(context);
            try
            {
                var path = context.Request.Url.AbsolutePath;
                path = path.StartsWith(this.basePath) ? "/" + path.Substring(this.basePath.Length) : path;

                var route = this.routes.FirstOrDefault(r => r.Method == context.Request.HttpMethod && (r.Path.EndsWith("/") ? path.StartsWith(r.Path) : path == r.Path));
                if (route == null)
                {
                    call.Fail(404, "No such call: " + context.Request.HttpMethod + " " + path);
                    return;
                }

                call.PathRest = route.Path.EndsWith("/") ? Uri.UnescapeDataString(path.Substring(route.Path.Length)) : "";
                route.Handler(call);
            }
            catch (Exception ex)
            {
                try
                {
                    call.Fail(500, ex.Message);
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                try
                {
                    context.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        private class Route
        {
            public string Method;
            public string Path;
            public Action<Call> Handler;
        }

        private class Session
        {
            public string User;
            public string AccessToken;
        }

        /// <summary>
        /// One request and its answer.
        /// </summary>
        private sealed class Call
        {
            private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

            internal Call(HttpListenerContext context)
            {
                this.Request = context.Request;
                this.Response = context.Response;
            }

            public HttpListenerRequest Request { get; private set; }

            public HttpListenerResponse Response { get; private set; }

            public string PathRest { get; internal set; }

            public string User { get; internal set; }

            public NameValueCollection Query
            {
                get { return this.Request.QueryString; }
            }

            public byte[] ReadBody()
            {
                using (var memory = new MemoryStream())
                {
                    this.Request.InputStream.CopyTo(memory);
                    return memory.ToArray();
                }
            }

            public NameValueCollection ReadForm()
            {
                return HttpUtility.ParseQueryString(Encoding.UTF8.GetString(this.ReadBody()), Encoding.UTF8);
            }

            public void Answer(int status, object json)
            {
                if (json == null)
                {
                    this.Response.StatusCode = status;
                    this.Response.ContentLength64 = 0;
                    return;
                }

                this.AnswerText(status, "application/json; charset=utf-8", Json.Serialize(json));
            }

            public void AnswerText(int status, string contentType, string text)
            {
                this.AnswerBytes(status, contentType, Encoding.UTF8.GetBytes(text));
            }

            public void AnswerBytes(int status, string contentType, byte[] bytes)
            {
                this.Response.StatusCode = status;
                this.Response.ContentType = contentType;
                this.Response.ContentLength64 = bytes.Length;
                this.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }

            public void Fail(int status, string message)
            {
                this.Answer(status, new Dictionary<string, object> { { "code", status }, { "message", message } });
            }
        }
    }
}
