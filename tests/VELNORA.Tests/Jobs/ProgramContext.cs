using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Topics.Radical.ComponentModel;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Windows.Presentation.Boot;
using VELNORA.ComponentModel;
using VELNORA.Desktop.Boot;
using VELNORA.Helpers;
using VELNORA.Tests.Service;

namespace VELNORA.Tests.Jobs
{
    /// <summary>
    /// The program joined as its start joins it (bootstrapper, ProgramInstaller, real core services
    /// and broker), its configuration in a temporary folder and pointed at the service stand-in on a
    /// free loopback port. The dispatcher runs work at once, on the calling thread, as the UI thread
    /// would.
    /// </summary>
    public class ProgramContext : IDisposable
    {
        static ProgramContext()
        {
            // Mono closes its network-change socket when the last handler leaves, and that socket's
            // handle closes the same descriptor again when finalized, by then another file's or
            // listener's: one handler stays for the whole run, so the socket is never closed.
            NetworkChange.NetworkAvailabilityChanged += (s, e) => { };
        }

        public ProgramContext()
        {
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());

            this.Folder = Path.Combine(Path.GetTempPath(), "velnora-program-" + Guid.NewGuid().ToString("N"));
            // The default history folder is under the application data: this test's own.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(this.Folder, "appdata"));
            FileSystem.CurrentDirectory = Path.Combine(this.Folder, "logs");
            Directory.CreateDirectory(FileSystem.CurrentDirectory);

            string url;
            this.Server = ServiceTestContext.StartServer(Path.Combine(this.Folder, "data"), out url);
            this.Url = url;

            this.Container = new WindsorContainer();
            this.Container.Register(Component.For<IDispatcher>().Instance(new InlineDispatcher()));
            this.Bootstrapper = new WindsorBootstrapper(this.Container);
            this.Container.Install(new ProgramInstaller(Path.Combine(this.Folder, "client")));

            this.Configuration = this.Container.Resolve<IApplicationConfiguration>();
            this.Configuration.Initialize();
            this.Broker = this.Container.Resolve<IMessageBroker>();
        }

        public string Folder { get; private set; }

        public string Url { get; private set; }

        public SapiServer.Server Server { get; private set; }

        public IWindsorContainer Container { get; private set; }

        public WindsorBootstrapper Bootstrapper { get; private set; }

        public IApplicationConfiguration Configuration { get; private set; }

        public IMessageBroker Broker { get; private set; }

        /// <summary>
        /// Signs the test account in as the wizard leaves it: connection info, a subscription
        /// (which only a test may give), a session.
        /// </summary>
        public void SignIn()
        {
            this.Server.GrantSubscription("alice");
            this.Configuration.SetConnectionInfo("alice", "secret", this.Url);
            var result = this.Container.Resolve<ISecurityService>().LoginAsync(this.Url, "alice", "secret").Result;
            if (!result.Succedeed)
            {
                throw new InvalidOperationException("login failed: " + result.ServerErrorCode);
            }

            this.Configuration.IsLoggedIn = true;
        }

        /// <summary>
        /// Keeps every message of type T broadcast from now on.
        /// </summary>
        public List<T> Record<T>()
        {
            var list = new List<T>();
            // Insert stores the item before it counts it, so a reader on another thread never sees a
            // counted item that is not there yet (Add counts first).
            this.Broker.Subscribe<T>(list, (s, m) => { lock (list) { list.Insert(list.Count, m); } });
            return list;
        }

        public void Dispose()
        {
            this.Server.Stop();
            this.Container.Resolve<IMonitoringService>().StopAsync().Wait();
            this.Container.Dispose();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Environment.SetEnvironmentVariable("TZ", null);
            TimeZoneInfo.ClearCachedData();
            FileSystem.CurrentDirectory = null;
            try
            {
                Directory.Delete(this.Folder, true);
            }
            catch (IOException)
            {
            }
        }

        private class InlineDispatcher : IDispatcher
        {
            public void Dispatch(Action action)
            {
                action();
            }
        }
    }
}
