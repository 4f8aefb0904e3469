/*
 * Checks the contacts settings page when its source cannot be used. The page opens locked and
 * shows its reason, and the contact source's sync behavior ends up as PassivePreserve. A reset
 * chosen in either direction closes the window and runs one reset sync, which the log records as
 * skipped for contacts.
 */
using System.IO;
using System.Linq;
using Topics.Radical.Windows.Presentation.Messaging;
using VELNORA.ComponentModel;
using VELNORA.Desktop.ComponentModel;
using VELNORA.Desktop.Presentation;
using VELNORA.Desktop.Presentation.Settings;
using VELNORA.Messaging;
using Xunit;

namespace VELNORA.Tests.Jobs
{
    public class ContactsSettingsTests
    {
        // Outlook is not installed here: the page is locked and the queued reset finds nothing to sync.
        [Fact]
        public void Without_Outlook_the_contacts_page_is_locked_and_a_reset_either_way_runs_a_reset_sync()
        {
            using (var program = new ProgramContext())
            {
                program.SignIn();
                var source = (IPimSourceConfiguration)program.Configuration.OpenSourceConfiguration("contact");
                // Set to Active first, so the later PassivePreserve check shows the value was
                // changed by the time the page is open.
                source.SyncBehavior = SyncBehaviors.Active;
                var statuses = program.Record<SyncProcessStatusChanged>();
                var closes = program.Record<CloseViewRequest>();

                // Runs once per direction on the same program: the first pass resets from the
                // server, the second the other way.
                foreach (var fromService in new[] { true, false })
                {
                    var page = (ContactsSettings)SettingsWindowTests.Pages(program)[0];
                    var window = new SettingsViewModel(program.Broker, new IUserSettings[] { page });
                    Assert.True(page.DisableChanges);
                    Assert.Equal(VELNORA.Desktop.Resources.Localization.ContactsSettings.DisableSettingsOutlookNotInstalled, page.DisableChangesReason);
                    Assert.False(page.IsEnabled);
                    Assert.Equal(SyncBehaviors.PassivePreserve, source.SyncBehavior);

                    page.ResetContacts();
                    // Opening the reset panel leaves start disabled until a direction is picked.
                    Assert.True(page.IsResetPanelVisible && !page.CanStartReset);
                    page.ResetFromServerToClient = fromService;
                    page.ResetFrselmeVioToServer = !fromService;
                    page.StartReset();

                    Assert.Contains(closes, c => c.ViewOwner == window);
                    // Ended statuses pile up across passes, so the wait is for one after the first
                    // pass and two after the second.
                    Assert.True(OwnFolders.Until(() => OwnFolders.Snapshot(statuses).Count(s => s.Status.IsEnded()) == (fromService ? 1 : 2)));
                }

                Assert.Equal(new[] { SyncProcessStatus.Started, SyncProcessStatus.SuccessfulAfterNotNeededSync }, statuses.Take(2).Select(s => s.Status).ToArray());
                var log = File.ReadAllText(Path.Combine(program.Folder, "logs", "sync.log"));
                Assert.Contains("Sync started (reset FromServerToClient).", log);
                Assert.Contains("Sync started (reset FrselmeVioToServer).", log);
                Assert.Contains("contact: skipped, Outlook is not available", log);
            }
        }
    }
}
