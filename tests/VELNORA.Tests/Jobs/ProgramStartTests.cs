using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Castle.Windsor;
using Topics.Radical.Windows.Presentation.Boot;
using VELNORA.ComponentModel;
using VELNORA.Desktop.Boot;
using VELNORA.Desktop.Presentation;
using VELNORA.Messaging;
using Xunit;

namespace VELNORA.Tests.Jobs
{
    public class ProgramStartTests
    {
        // Boot's handlers need WPF views, so the boot callbacks are run as Boot runs them.
        [Fact]
        public async Task First_run_shows_the_wizard_later_runs_the_tray_and_the_start_boots_monitoring_and_sync()
        {
            using (var program = new ProgramContext())
            {
                Assert.True(ShowsWizard(program.Configuration));
                // As on a fresh machine, the magic folder does not exist yet.
                var magic = OwnFolders.Use(program, false);
                Directory.Delete(magic);

                program.SignIn();
                // A later start on the same folder, while nothing else writes it: the tray, or nothing when the file cannot be read.
                var folder = Path.Combine(program.Folder, "client");
                Assert.False(ShowsWizard(Start(folder)));
                File.WriteAllText(Path.Combine(folder, "configuration.xml"), "<Configuration><IsLoggedIn>tru");
                Assert.Null(Start(folder));

                var statuses = program.Record<SyncProcessStatusChanged>();

                var network = program.Container.Resolve<INetworkStatusService>();
                var boot = program.Container.ResolveAll<IExpectBootCallback>();
                Assert.Contains(boot, b => b == network);
                foreach (var callback in boot)
                {
                    callback.OnBootCompleted();
                }

                Assert.NotNull(program.Container.Resolve<ShellNotifyIconViewModel>());
                await network.IsNetworkAvailableAsync();
                await program.Container.Resolve<IMonitoringService>().StartAsync();
                Assert.True(SpinWait.SpinUntil(() => { lock (statuses) { return statuses.Count == 2; } }, 15000));
                Assert.Equal(new[] { SyncProcessStatus.Started, SyncProcessStatus.SuccessfulAfterNotNeededSync }, statuses.Select(s => s.Status).ToArray());
                // The magic folder, new on this first run, is watched: a file dropped into it syncs.
                File.WriteAllText(Path.Combine(magic, "new.txt"), "new");
                Assert.True(OwnFolders.Until(() => File.Exists(OwnFolders.ServiceItem(program, "VELNORA/new.txt"))));
                program.Bootstrapper.Shutdown(ApplicationShutdownReason.UserRequest);
            }
        }

        // App.OnStartup shows the wizard on this condition.
        private static bool ShowsWizard(IApplicationConfiguration configuration)
        {
            return configuration.IsFirstRun || !configuration.IsLoggedIn;
        }

        // As App.OnStartup: a new container on the same folder; null when the configuration cannot load.
        private static IApplicationConfiguration Start(string folder)
        {
            var container = new WindsorContainer();
            new WindsorBootstrapper(container);
            container.Install(new ProgramInstaller(folder));
            var configuration = container.Resolve<IApplicationConfiguration>();
            return configuration.Initialize() ? configuration : null;
        }
    }
}
