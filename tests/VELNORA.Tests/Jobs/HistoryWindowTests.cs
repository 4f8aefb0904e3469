/*
 * Checks the history view model against one real sync that uploads a local file and downloads a
 * service item, which writes two history entries. The test pages through those entries one per
 * page, checks their texts and the details each one loads, and then clears the history. Results
 * arrive after the calls return, so every check waits on the busy flags with OwnFolders.Until. The
 * view model gets a dispatcher that installs a fresh synchronization context for each action and
 * then puts the previous one back.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Topics.Radical.ComponentModel;
using VELNORA.ComponentModel;
using VELNORA.Desktop.Presentation;
using Xunit;
using History = VELNORA.Desktop.Resources.Localization.History;

namespace VELNORA.Tests.Jobs
{
    public class HistoryWindowTests
    {
        [Fact]
        public void The_history_pages_the_entries_of_a_sync_shows_their_details_and_clears()
        {
            using (var program = new ProgramContext())
            {
                // true turns the offline folder on, so the service item is downloaded; the history
                // also goes to the test's own folder.
                var magic = OwnFolders.Use(program, true);
                program.SignIn();
                // One new local file and one new service item give exactly one upload entry and
                // one download entry.
                File.WriteAllText(Path.Combine(magic, "a.txt"), "hello");
                OwnFolders.PutServiceItem(program, "Other/remote.txt", "from service");
                var c = program.Container;
                var history = new HistoryViewModel(program.Broker, c.Resolve<ISyncService>(), c.Resolve<IHistoryService>(), c.Resolve<IOperationsService>(), new UiDispatcher(), program.Configuration);
                // With one entry per page, two entries make two pages, so the descriptor is filled
                // with (1, 2).
                history.PageSize = 1;
                history.OnViewShown();
                // Nothing has synced yet, so the first page is empty.
                Assert.Empty(history.HistoryPage);

                c.Resolve<ISyncService>().Synchronize();

                // Waits up to 15 s until loading has stopped and both entries are counted.
                Assert.True(OwnFolders.Until(() => !history.IsBusy && history.TotalItems == 2));
                Assert.Equal(string.Format(History.PageDescriptorFormat, 1, 2), history.PageDescriptor);
                Assert.True(history.CanLoadNextPage);
                // Single fails unless the first page holds exactly one entry.
                var first = history.HistoryPage.Single();
                history.LoadNextPage();
                // PageIndex starts at 0, so 1 is the second page and the last of two, which
                // disables the next-page command.
                Assert.True(OwnFolders.Until(() => !history.IsBusy && history.PageIndex == 1));
                Assert.True(history.CanLoadPreviousPage);
                Assert.False(history.CanLoadNextPage);
                var entries = new[] { first, history.HistoryPage.Single() };
                // The test does not assert which entry comes first, so the descriptions are sorted
                // before they are compared.
                Assert.Equal(new[] { "1 file added online", "1 file added to this computer" }, entries.Select(e => e.Description).OrderBy(d => d).ToArray());
                Assert.All(entries, e => Assert.Equal(History.SuccessfulStatusText, e.Status));
                Assert.All(entries, e => Assert.StartsWith("Today at ", e.OccurredOn));
                var upload = entries.Single(e => e.Description == "1 file added online");
                Assert.Equal(History.MediaActivityResult_Success_RemoteAdd_Description, upload.StatusDetails);
                // A details load that fails ends the wait with no details; expanded again, the row loads anew.
                var details = Path.Combine(program.Folder, "history", "details.txt");
                // The stored details are kept here, so the record can be written back after it is
                // replaced with unreadable text.
                var stored = File.ReadAllText(details);
                File.WriteAllText(details, "not a record");
                upload.ToggleEntryDetails();
                // Details stay null at once after the toggle, even before the failed load ends.
                Assert.Null(upload.ActivityDetails);
                Assert.True(OwnFolders.Until(() => !upload.IsBusy));
                // Once the record is restored, toggling twice opens the row again, and the new
                // load reads the good record.
                File.WriteAllText(details, stored);
                upload.ToggleEntryDetails();
                upload.ToggleEntryDetails();
                Assert.True(OwnFolders.Until(() => upload.ActivityDetails != null && !upload.IsBusy));
                var item = (VELNORA.Model.MediaActivityItemDetails)upload.ActivityDetails.Single();
                Assert.Equal("a.txt", item.ItemName);
                // The uploaded file's destination is the magic folder's name under the service's
                // "Cloud" root.
                Assert.Equal("Cloud/VELNORA/a.txt", item.DestinationPath);
                var download = entries.Single(e => e.Description == "1 file added to this computer");
                download.ToggleEntryDetails();
                Assert.True(OwnFolders.Until(() => download.ActivityDetails != null && !download.IsBusy));
                Assert.Equal("Cloud/Other/remote.txt", ((VELNORA.Model.MediaActivityItemDetails)download.ActivityDetails.Single()).DestinationPath);

                history.ClearHistory();

                // Clearing counts as done once the command can run again, nothing is busy and the
                // total has dropped to 0.
                Assert.True(OwnFolders.Until(() => history.CanClearHistory && !history.IsBusy && history.TotalItems == 0));
                Assert.Empty(history.HistoryPage);
            }
        }

        // As the UI thread the dispatcher stands for: work runs where a synchronization context is current.
        private class UiDispatcher : IDispatcher
        {
            /// <summary>
            /// The previous context is restored in finally, so it comes back even when the action
            /// throws.
            /// </summary>
            public void Dispatch(Action action)
            {
                var previous = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
                try
                {
                    action();
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(previous);
                }
            }
        }
    }
}
