/*
 * Runs full synchronizations against the test server with a real broker, history and configuration
 * and an in-memory contact store. Each test checks the broadcast sequence, what reached the
 * server, the recorded errors and the history entries. The constructor logs in with the test
 * account, watches only a Photos folder and sets an offline download folder. It also subscribes
 * handlers that turn each message kind into one line in messages. Dispose clears the static
 * FileSystem.CurrentDirectory before the base class removes the test folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Topics.Radical.ComponentModel;
using Topics.Radical.ComponentModel.Messaging;
using VELNORA.ComponentModel;
using VELNORA.Helpers;
using VELNORA.Messaging;
using VELNORA.Model;
using VELNORA.Operations;
using VELNORA.Sync;
using VELNORA.Tests.Service;
using Xunit;

namespace VELNORA.Tests.Sync
{
    /// <summary>
    /// The sync against the server stand-in, with the real broker, history and configuration.
    /// </summary>
    public class SyncServiceTests : ServiceTestContext, IDisposable
    {
        private readonly MessageBroker broker = new MessageBroker(new InlineDispatcher());
        private readonly List<string> messages = new List<string>();
        private readonly HistoryService history;
        private readonly IFileSystemSourceConfiguration folders;
        private readonly string monitored;
        private readonly string offline;
        private readonly FakeOutlook outlook = new FakeOutlook();
        private readonly SyncService sync;

        public SyncServiceTests()
        {
            // A static setting, pointed inside this test's folder and cleared again in Dispose.
            FileSystem.CurrentDirectory = Path.Combine(this.Folder, "logs");
            this.Server.GrantSubscription("alice");
            // Result blocks because a constructor cannot await; IsLoggedIn is then set by hand
            // once the login has succeeded.
            Assert.True(new SecurityService(this.Configuration, this.broker).LoginAsync(this.Url, "alice", "secret").Result.Succedeed);
            this.Configuration.IsLoggedIn = true;

            this.monitored = Directory.CreateDirectory(Path.Combine(this.Folder, "Photos")).FullName;
            this.offline = Path.Combine(this.Folder, "Offline");
            this.folders = (IFileSystemSourceConfiguration)this.Configuration.OpenSourceConfiguration("file");
            foreach (var folder in this.folders.GetLocalMonitoredFolders())
            {
                this.folders.RemoveMonitoredFolder(folder);
            }

            this.folders.AddLocalMonitoredFolder(this.monitored, true, false);
            this.folders.DownloadDirectory = this.offline;
            this.folders.OfflineFolderEnabled = "1";

            this.history = new HistoryService(Path.Combine(this.Folder, "history"));
            this.sync = new SyncService(this.Configuration, this.broker, this.history, this.outlook);
            this.broker.Subscribe<SyncProcessStatusChanged>(this, (s, m) => this.messages.Add(m.Status.ToString()));
            // Each handler writes one line per message, for example "file RefreshBegin 0 0" for
            // source key, status, total items and total size, so tests can compare whole
            // sequences.
            this.broker.Subscribe<SyncSourceStatusChanged>(this, (s, m) => this.messages.Add(m.SourceKey + " " + m.Status + " " + m.TotalItems + " " + m.TotalSize));
            this.broker.Subscribe<SyncSourceItemChanged>(this, (s, m) => this.messages.Add(m.ActivityType + " " + m.ItemName + " " + m.ItemIndex + "/" + m.TotalItemsCount));
            this.broker.Subscribe<TransferStatusChanged>(this, (s, m) => this.messages.Add(m.ActivityType + " " + m.Size));
            this.broker.Subscribe<ItemValidatorInfo>(this, (s, m) => this.messages.Add("invalid " + m.Status));
        }

        [Fact]
        public async Task An_over_size_file_is_not_sent_and_is_recorded_with_its_error()
        {
            // A 100-character file is 100 bytes in UTF-8, above the limit of 10, so the validator
            // rejects it with ItemTooBig.
            this.folders.SyncItemMaxSize = 10;
            File.WriteAllText(Path.Combine(this.monitored, "big.bin"), new string('x', 100));

            this.sync.Synchronize();

            // The totals stay 0 0 because the rejected file is not counted, and the run still ends
            // normally with Ended.
            Assert.Equal(new[] { "Started", "file RefreshBegin 0 0", "invalid ItemTooBig", "file RefreshEnd 0 0", "Ended" }, this.messages);
            Assert.False(Directory.Exists(Path.Combine(this.Folder, "data", "items", "alice", "file", "Photos")));
            Assert.True(this.Configuration.ExistsStatusKeyOfVolatileSourceError("file", SourceErrors.ItemTooBig));
            var entry = (MediaHistoryEntry)(await this.history.LoadHistoryPageAsync(0, 10)).Page.Single();
            Assert.Equal(MediaActivityType.ItemExcluded, entry.Type);
            Assert.Equal(MediaActivityResult.BlockedByExtensionOrSize, entry.Result);
            Assert.True(entry.HasErrors);
            Assert.Null(((MediaActivityItemDetails)(await this.history.LoadHistoryEntryDetails(entry)).Single()).ItemPath);
        }

        [Fact]
        public void A_lost_session_is_renewed_but_refused_credentials_fault_the_run()
        {
            // An unknown session id makes the run renew its session with the saved credentials,
            // and the run still ends with SuccessfulAfterNotNeededSync.
            this.Configuration.SessionId = "lost";
            this.sync.Synchronize();
            Assert.Equal("SuccessfulAfterNotNeededSync", this.messages.Last());

            this.Configuration.SessionId = "lost";
            // Re-adding the account with another password makes the saved password fail, so
            // renewing the lost session is refused and the run faults right after Started.
            this.Server.AddAccount("alice", "changed elsewhere");
            // Cleared so that the assertion below sees only the second run.
            this.messages.Clear();
            this.sync.Synchronize();

            Assert.Equal(new[] { "Started", "FaultedGetTokenAndRefreshCredentials" }, this.messages);
            Assert.Equal(SourceErrors.InvalidCredentials, this.folders.LastError);
        }

        [Fact]
        public async Task Contacts_go_both_ways_and_a_reset_from_the_service_drops_the_local_extras()
        {
            var contacts = (IPimSourceConfiguration)this.Configuration.OpenSourceConfiguration("contact");
            contacts.FolderPath = @"\\Store\Contacts";
            contacts.SyncBehavior = SyncBehaviors.Active;
            // With the file source disabled, the contact source is the only one that runs.
            this.folders.SyncBehavior = SyncBehaviors.Disabled;
            this.outlook.Contacts["local-1"] = new OutlookContact("local-1", "Ann Local", new Dictionary<string, string> { { "FirstName", "Ann" } });
            // As the assertions show, a service item's first line is the URL-encoded display name,
            // followed by one Field=Value line per field.
            this.PutServiceItem("contact", "remote-1", "Bob%20Remote\nFirstName=Bob\n");

            this.sync.Synchronize();

            Assert.Equal("Completed", this.messages.Last());
            // The local contact was uploaded in that format, with the space in its name encoded as
            // %20.
            Assert.Equal("Ann%20Local\nFirstName=Ann\n", File.ReadAllText(this.ServiceItem("contact", "local-1")));
            Assert.Equal("Bob", this.outlook.Contacts["remote-1"].Fields["FirstName"]);
            Assert.Equal(PimActivityType.ContactSync, ((ContactHistoryEntry)(await this.history.LoadHistoryPageAsync(0, 10)).Page.Single()).Type);

            // Removing the uploaded file leaves the service with remote-1 only, so resetting from
            // server to client must delete local-1 from the local store.
            File.Delete(this.ServiceItem("contact", "local-1"));
            new PimSourceResetOperation("contact", ResetDirection.FromServerToClient).Execute(new OperationContext(this.sync, this.history));

            Assert.Equal(new[] { "remote-1" }, this.outlook.Contacts.Keys);
        }

        /// <summary>
        /// This explicit re-implementation is what xUnit calls; this.Dispose() inside it resolves
        /// to the base class's public Dispose, which stops the server and deletes the folder.
        /// </summary>
        void IDisposable.Dispose()
        {
            FileSystem.CurrentDirectory = null;
            this.Dispose();
        }

        private void PutServiceItem(string source, string path, string content)
        {
            var file = this.ServiceItem(source, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
        }

        private string ServiceItem(string source, string path)
        {
            // Maps a service path to a file under data/items/<account>/<source>; for example,
            // ("contact", "a/b") gives data/items/<account>/contact/a<sep>b under the test folder.
            return Path.Combine(this.Folder, "data", "items", "alice", source, path.Replace('/', Path.DirectorySeparatorChar));
        }

        private class InlineDispatcher : IDispatcher
        {
            public void Dispatch(Action action)
            {
                action();
            }
        }

        /// <summary>
        /// Outlook's contacts folder, in memory.
        /// </summary>
        private class FakeOutlook : IOutlookConnector
        {
            public readonly Dictionary<string, OutlookContact> Contacts = new Dictionary<string, OutlookContact>();

            public bool IsOutlookInstalled => true;

            public bool IsOutlookConfigured => true;

            public string GetDefaultContactFolder() => @"\\Store\Contacts";

            public Task<IEnumerable<OutlookStore>> GetAccountsTreeAsync(OutlookFilterBehavior filter) => Task.FromResult(Enumerable.Empty<OutlookStore>());

            /// <summary>
            /// Ignores the folder arguments and returns a copy, so the sync can save or delete
            /// contacts while it works through the list.
            /// </summary>
            public IEnumerable<OutlookContact> GetContacts(string folderPath, bool includeSubfolders) => this.Contacts.Values.ToList();

            /// <summary>
            /// Inserts or replaces by Key; the Remove below does nothing for an unknown key.
            /// </summary>
            public void SaveContact(string folderPath, OutlookContact contact) => this.Contacts[contact.Key] = contact;

            public void DeleteContact(string folderPath, string key) => this.Contacts.Remove(key);
        }
    }
}
