/*
 * Tests the settings window model and its pages against a signed-in test program. The first test
 * builds the window from Pages and checks page order and the first selection. It then shows that
 * Apply and Ok write a page's value into the configuration, while Cancel reloads the page from it.
 * The second test holds a manual sync at its first item through a message subscription, so the
 * page locks, their reasons and the cancel-progress dialog can be checked mid-sync. Locked and
 * Reason cast each page to AbstractUserSettings to read its disable state.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Topics.Radical.ComponentModel;
using Topics.Radical.Windows.Presentation.Messaging;
using VELNORA.ComponentModel;
using VELNORA.Desktop.ComponentModel;
using VELNORA.Desktop.Presentation;
using VELNORA.Desktop.Presentation.Settings;
using VELNORA.Messaging;
using VELNORA.Operations;
using Xunit;
using Localization = VELNORA.Desktop.Resources.Localization;

namespace VELNORA.Tests.Jobs
{
    public class SettingsWindowTests
    {
        [Fact]
        public void Settings_show_the_available_pages_in_order_and_keep_or_drop_their_changes()
        {
            using (var program = new ProgramContext())
            {
                program.SignIn();
                var closes = program.Record<CloseViewRequest>();
                var window = new SettingsViewModel(program.Broker, Pages(program));
                window.OnViewLoaded();
                // Pages passes Contacts first, so this order shows the window reorders its pages
                // rather than keeping the array order.
                Assert.Equal(new[] { "GeneralSettings", "FoldersSettings", "ContactsSettings" }, window.Pages.Select(p => p.GetType().Name).ToArray());
                Assert.Same(window.Pages[0], window.SelectedPage);
                var general = (GeneralSettings)window.Pages[0];

                general.ShowSyncBaloon = false;
                window.Apply();
                Assert.False(program.Configuration.DefaultSyncBaloonCheckBoxValue);
                general.ShowSyncBaloon = true;
                // Cancel after Apply goes back to the applied false value, not to the page's
                // starting value, and leaves the configuration as Apply left it.
                window.Cancel();
                Assert.False(general.ShowSyncBaloon);
                Assert.False(program.Configuration.DefaultSyncBaloonCheckBoxValue);

                // A new window over new pages; Ok both applies and closes, so with the Cancel
                // above two close requests come from settings windows (Apply sends none).
                window = new SettingsViewModel(program.Broker, Pages(program));
                ((GeneralSettings)window.Pages[0]).ShowSyncBaloon = true;
                window.Ok();
                Assert.True(program.Configuration.DefaultSyncBaloonCheckBoxValue);
                Assert.Equal(2, closes.Count(c => c.ViewOwner is SettingsViewModel));
            }
        }

        // The handler's path when a sync runs: the pages lock, and CancelRefreshProgress stops the sync, then lets itself close.
        [Fact]
        public void Pages_lock_while_logged_out_or_syncing_and_the_cancel_progress_stops_the_sync()
        {
            using (var program = new ProgramContext())
            {
                var magic = OwnFolders.Use(program, false);
                program.SignIn();
                File.WriteAllText(Path.Combine(magic, "a.txt"), "one");
                var pages = Pages(program);
                // Pages returns contacts, general, folders in that order, hence this index
                // mapping.
                IUserSettings general = pages[1], folders = pages[2], contacts = pages[0];
                var sync = program.Container.Resolve<ISyncService>();
                var atItem = new ManualResetEventSlim();
                var release = new ManualResetEventSlim();
                // Only the first SyncSourceItemChanged blocks, holding the broker callback until
                // release is set or 15 seconds pass, which freezes the sync mid-item; later items
                // pass straight through.
                program.Broker.Subscribe<SyncSourceItemChanged>(this, (s, m) => { if (!atItem.IsSet) { atItem.Set(); release.Wait(15000); } });
                var statuses = program.Record<SyncProcessStatusChanged>();
                var closes = program.Record<CloseViewRequest>();
                Assert.False(Locked(general) || Locked(folders));
                // Before any sync the contacts page is already locked while general and folders
                // are open.
                Assert.True(Locked(contacts));

                program.Container.Resolve<IOperationsService>().QueueOperation(new ManualRefreshOperation());
                Assert.True(atItem.Wait(15000));
                Assert.True(Locked(general));
                Assert.Equal(Localization.Settings.DisabledSettingsSyncInProgressMessage, Reason(folders));
                var progress = program.Container.Resolve<CancelRefreshProgressViewModel>();
                var closing = new CancelEventArgs();
                // While the sync runs the progress dialog refuses to close; OnViewShown is what
                // requests the cancel, observed as IsCancelPending.
                progress.OnViewClosing(closing);
                Assert.True(closing.Cancel);
                progress.OnViewShown();
                Assert.True(OwnFolders.Until(() => sync.IsCancelPending));
                Assert.Equal(Localization.Settings.DisabledSettingsWhileCancelPending, Reason(folders));
                // Releasing the held item lets the sync reach the pending cancel, end as Canceled,
                // and let the progress dialog close itself.
                release.Set();

                Assert.True(OwnFolders.Until(() => OwnFolders.Snapshot(closes).Any(c => c.ViewOwner == progress)));
                Assert.Equal(SyncProcessStatus.Canceled, OwnFolders.Snapshot(statuses).Last().Status);
                closing = new CancelEventArgs();
                progress.OnViewClosing(closing);
                Assert.False(closing.Cancel);

                // Signing out locks folders and contacts again, now with the not-logged-in reason.
                program.Configuration.IsLoggedIn = false;
                Assert.True(Locked(folders) && Locked(contacts));
                Assert.Equal(Localization.Settings.DisabledSettingsUserNotLoggedInMessage, Reason(folders));
            }
        }

        // The container's pages; the contacts page gets no view resolver or conventions (WPF), which only its folder picker uses.
        internal static IUserSettings[] Pages(ProgramContext program)
        {
            // Each call builds new page instances, so two windows never share page state.
            var c = program.Container;
            return new IUserSettings[]
            {
                new ContactsSettings(program.Configuration, program.Broker, c.Resolve<ISyncService>(), null, null, c.Resolve<IOutlookConnector>(), c.Resolve<IOperationsService>(), c.Resolve<INetworkStatusService>()),
                new GeneralSettings(program.Configuration, program.Broker, c.Resolve<ISyncService>(), c.Resolve<ISecurityService>(), c.Resolve<IDispatcher>()),
                new FoldersSettings(program.Configuration, program.Broker, c.Resolve<ISyncService>(), c.Resolve<IDispatcher>(), c.Resolve<IPushNotificationService>()),
            };
        }

        private static bool Locked(IUserSettings page)
        {
            // Throws InvalidCastException for a page that does not derive from
            // AbstractUserSettings.
            return ((AbstractUserSettings)page).DisableChanges;
        }

        private static string Reason(IUserSettings page)
        {
            return ((AbstractUserSettings)page).DisableChangesReason;
        }
    }
}
