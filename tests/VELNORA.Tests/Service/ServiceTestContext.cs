/*
 * Gives each test its own temporary folder, a server on a free loopback port that keeps its data
 * in the data subfolder, and a client configuration in the client subfolder. That configuration
 * already holds the test account's credentials and the server URL. xUnit builds a new instance for
 * each test, and Dispose stops the server before deleting the folder. Refuser is a separate
 * listener that answers every call with one fixed status and code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Topics.Radical.ComponentModel.Messaging;
using VELNORA.ComponentModel;

namespace VELNORA.Tests.Service
{
    /// <summary>
    /// The server stand-in on a free loopback port with a temporary data folder, and a configuration pointing at it.
    /// </summary>
    public abstract class ServiceTestContext : IDisposable
    {
        protected ServiceTestContext()
        {
            // A new GUID for each instance keeps every run in a separate folder.
            this.Folder = Path.Combine(Path.GetTempPath(), "velnora-service-" + Guid.NewGuid().ToString("N"));
            string url;
            this.Server = StartServer(Path.Combine(this.Folder, "data"), out url);
            this.Url = url;

            this.Configuration = new ApplicationConfiguration(Path.Combine(this.Folder, "client"));
            this.Configuration.Initialize();
            // These credentials match the account that StartServer creates, so logins work without
            // more setup.
            this.Configuration.SetConnectionInfo("alice", "secret", this.Url);
            this.Broker = new RecordingBroker();
        }

        protected string Folder { get; private set; }

        protected string Url { get; private set; }

        protected SapiServer.Server Server { get; private set; }

        protected ApplicationConfiguration Configuration { get; private set; }

        protected RecordingBroker Broker { get; private set; }

        protected string[] StoredFiles(string area)
        {
            var folder = Path.Combine(this.Folder, "data", area, "alice");
            // Lists only the files directly in data/<area>/<account>, not those in subfolders; a
            // missing folder gives an empty array rather than an exception.
            return Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
        }

        /// <summary>
        /// The stand-in on a free loopback port with the test account "alice" / "secret".
        /// </summary>
        internal static SapiServer.Server StartServer(string dataFolder, out string url)
        {
            url = "http://127.0.0.1:" + FreePort() + "/";
            var server = new SapiServer.Server(url, dataFolder);
            server.Start();
            server.AddAccount("alice", "secret");
            return server;
        }

        internal static int FreePort()
        {
            // A plain socket, closed here (TcpListener.Stop opens a new socket that only the finalizer closes).
            using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)probe.LocalEndPoint).Port;
            }
        }

        public void Dispose()
        {
            // The server is stopped first because its data lives inside the folder that the
            // recursive delete removes.
            this.Server.Stop();
            Directory.Delete(this.Folder, true);
        }

        /// <summary>
        /// A server on a free loopback port that answers every call with Status and the body {"code": Code}.
        /// </summary>
        internal sealed class Refuser : IDisposable
        {
            /// <summary>
            /// Field initializers run before the constructor body, so the prefix added there
            /// already carries this port; HttpListener prefixes must end in '/'.
            /// </summary>
            public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
            /// <summary>
            /// Both are read on every call, so a test may change them between calls; for example,
            /// Status 403 with Code 7 answers 403 with the body {"code":7}.
            /// </summary>
            public int Status, Code;
            private readonly HttpListener listener = new HttpListener();

            public Refuser()
            {
                this.listener.Prefixes.Add(this.Url);
                this.listener.Start();
                // A background thread, so it does not keep the test process alive.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // Blocks until the next call arrives; after Dispose closes the
                            // listener this throws, the empty catch ends the loop and the thread
                            // exits.
                            var call = this.listener.GetContext();
                            call.Response.StatusCode = this.Status;
                            var body = Encoding.UTF8.GetBytes("{\"code\":" + this.Code + "}");
                            call.Response.OutputStream.Write(body, 0, body.Length);
                            call.Response.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose()
            {
                this.listener.Close();
            }
        }

        /// <summary>
        /// Keeps what was broadcast.
        /// </summary>
        protected class RecordingBroker : IMessageBroker
        {
            /// <summary>
            /// The Subscribe and Unsubscribe methods do nothing, so no message is ever delivered;
            /// broadcasts only land in this list.
            /// </summary>
            public readonly List<object> Messages = new List<object>();

            public void Subscribe<T>(object subscriber, Action<object, T> callback)
            {
            }

            public void Subscribe<T>(object subscriber, InvocationModel invocationModel, Action<object, T> callback)
            {
            }

            public void Unsubscribe(object subscriber)
            {
            }

            public void Broadcast(object sender, object message)
            {
                // The lock keeps concurrent broadcasts from corrupting the list; readers need the
                // same lock while a broadcast may still run.
                lock (this.Messages)
                {
                    this.Messages.Add(message);
                }
            }
        }
    }
}
