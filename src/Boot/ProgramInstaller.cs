using System;
using System.Linq;
using System.Reflection;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.Resolvers.SpecializedResolvers;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Topics.Radical.Messaging;
using Topics.Radical.Windows.Presentation.Boot;
using VELNORA.ComponentModel;
using VELNORA.Desktop.ComponentModel;
using VELNORA.Desktop.Presentation;
using VELNORA.Desktop.Presentation.WelcomeWizard;
using VELNORA.Desktop.Services;
using VELNORA.Sync;

namespace VELNORA.Desktop.Boot
{
    /// <summary>
    /// Registers the program's own types on the container the bootstrapper built: core services,
    /// desktop services, view models, settings pages, wizard pages and message handlers. Views are
    /// not registered here; the view resolver registers them when first asked.
    /// </summary>
    public class ProgramInstaller : IWindsorInstaller
    {
        private readonly string configurationFolder;

        /// <summary>
        /// The configuration lives in its default folder (%APPDATA%\VELNORA).
        /// </summary>
        public ProgramInstaller()
        {
        }

        /// <summary>
        /// The configuration keeps its file in the given folder.
        /// </summary>
        public ProgramInstaller(string configurationFolder)
        {
            this.configurationFolder = configurationFolder;
        }

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Array dependencies (the wizard pages, the settings pages) are filled with every
            // registered component of the element type.
            container.Kernel.Resolver.AddSubResolver(new CollectionResolver(container.Kernel));

            var configuration = Component.For<IApplicationConfiguration>().ImplementedBy<ApplicationConfiguration>();
            if (this.configurationFolder != null)
            {
                configuration.DependsOn(Dependency.OnValue("folder", this.configurationFolder));
            }

            container.Register(
                configuration,
                Component.For<ISyncService>().ImplementedBy<SyncService>(),
                Component.For<IOperationsService>().ImplementedBy<OperationsService>(),
                Component.For<IHistoryService>().ImplementedBy<HistoryService>(),
                Component.For<ISecurityService>().ImplementedBy<SecurityService>(),
                Component.For<IOauth2Service>().ImplementedBy<Oauth2Service>(),
                Component.For<IWassupService>().ImplementedBy<WassupService>(),
                Component.For<ILogSenderService>().ImplementedBy<LogSenderService>(),
                Component.For<IServerConfiguration>().ImplementedBy<ServerConfiguration>(),
                Component.For<IMonitoringService>().ImplementedBy<MonitoringService>(),
                Component.For<IOutlookConnector>().ImplementedBy<OutlookConnector>(),
                Component.For<IPushNotificationService>().ImplementedBy<PushNotificationService>(),
                Component.For<IItemValidatorService>().ImplementedBy<ItemValidatorService>(),
                Component.For<INetworkStatusService, IExpectBootCallback, IExpectShutdownCallback>().ImplementedBy<NetworkStatusService>(),
                Component.For<IDeviceDetectionService>().ImplementedBy<DeviceDetectionService>(),
                Component.For<IExpectBootCallback, IExpectShutdownCallback>().ImplementedBy<MidnightSyncStatusNotifier>(),
                Component.For<ShellNotifyIconViewModel>());

            var programClasses = LoadableTypes(typeof(ProgramInstaller).Assembly);

            // View models are created for each view; property injection is off, since their
            // settable properties are bound state, not dependencies.
            container.Register(Classes.From(programClasses)
                .Where(t => t.Namespace == typeof(ShellNotifyIconViewModel).Namespace && t.Name.EndsWith("ViewModel") && t != typeof(ShellNotifyIconViewModel))
                .WithServiceSelf()
                .Configure(c => c.Configuration(Attrib.ForName("inspectionBehavior").Eq("None")))
                .LifestyleTransient());

            container.Register(Classes.From(programClasses)
                .BasedOn<IUserSettings>()
                .WithServiceBase()
                .LifestyleTransient());

            container.Register(Classes.From(programClasses)
                .BasedOn<AbstractWelcomeWizardPage>()
                .WithServiceBase()
                .LifestyleTransient());

            container.Register(Classes.From(programClasses)
                .BasedOn<IHandleMessage>()
                .WithServiceBase());
        }

        /// <summary>
        /// The types of the assembly that can be loaded, internal ones included. Where
        /// PresentationFramework is missing (Mono, in the tests), the views and the types built on
        /// them cannot; none of them is registered here.
        /// </summary>
        private static Type[] LoadableTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }

            return types.Where(t =>
            {
                try
                {
                    return typeof(object).IsAssignableFrom(t);
                }
                catch (TypeLoadException)
                {
                    return false;
                }
            }).ToArray();
        }
    }
}
