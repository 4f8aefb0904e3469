using System.Windows;
using Castle.Windsor;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Windows.Presentation.Boot;
using Topics.Radical.Windows.Presentation.ComponentModel;
using Topics.Radical.Windows.Presentation.Messaging;
using VELNORA.ComponentModel;
using VELNORA.Desktop.Boot;
using VELNORA.Desktop.ComponentModel;
using VELNORA.Desktop.Presentation;

namespace VELNORA.Desktop
{
    /// <summary>
    /// Builds the program on the container, shows the first-run wizard and the tray, and tears
    /// everything down when the program ends. Only an explicit Shutdown ends it (no main window).
    /// </summary>
    public partial class App : Application
    {
        private WindsorBootstrapper bootstrapper;
        private IDeviceDetectionService deviceDetectionService;

        /// <summary>
        /// The tray icon; the balloon handler shows its notifications on it.
        /// </summary>
        internal ShellNotifyIconView TrayIcon { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            IWindsorContainer container;
            IApplicationConfiguration configuration;
            bool initialized;

            using (SplashScreenHelper.TryShow())
            {
                container = new WindsorContainer();
                this.bootstrapper = new WindsorBootstrapper(container);
                container.Install(new ProgramInstaller());

                configuration = container.Resolve<IApplicationConfiguration>();
                initialized = configuration.Initialize();
            }

            var viewResolver = container.Resolve<IViewResolver>();

            if (!initialized)
            {
                viewResolver.GetView<CannotInitializeView>().ShowDialog();
                this.Shutdown();
                return;
            }

            // Any ApplicationShutdown ends the program: the confirmed tray exit, and the login
            // pages that stop on an incompatible server.
            container.Resolve<IMessageBroker>().Subscribe<ApplicationShutdown>(this, (s, msg) => this.Shutdown());

            // Handlers are subscribed here, so the wizard's messages (OAuth2 login, errors,
            // settings on finish) already reach them.
            this.bootstrapper.Boot();

            if (configuration.IsFirstRun || !configuration.IsLoggedIn)
            {
                viewResolver.GetView<WelcomeWizardView>().ShowDialog();
            }

            this.TrayIcon = viewResolver.GetView<ShellNotifyIconView>();
            this.TrayIcon.ForceCreate(false);

            this.deviceDetectionService = container.Resolve<IDeviceDetectionService>();
            this.deviceDetectionService.Initialize();

            container.Resolve<IMonitoringService>().StartAsync();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (this.bootstrapper != null)
            {
                this.bootstrapper.Shutdown(ApplicationShutdownReason.UserRequest);
            }

            if (this.deviceDetectionService != null)
            {
                this.deviceDetectionService.Shutdown();
                this.deviceDetectionService.Dispose();
            }

            if (this.TrayIcon != null)
            {
                this.TrayIcon.Dispose();
            }

            base.OnExit(e);
        }
    }
}
