/*
 * Runs one sync at a time over the configured sources. It compares each source's local side with
 * the service's item list, then sends what is new or changed and fetches what is missing, and
 * reports every step to the message broker and the sync log. Runs are serialized by runLock. The
 * short-held stateLock guards the running flag and the pending cancel, which the run checks before
 * each source and each item. Folder and contact sources both build Upload and Download lists that
 * UploadAll and DownloadAll carry out. Per-item results are collected into history and written per
 * source when the source finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Diagnostics;
using VELNORA.ComponentModel;
using VELNORA.Helpers;
using VELNORA.Messaging;
using VELNORA.Model;
using VELNORA.Operations;

namespace VELNORA.Sync
{
    /// <summary>
    /// Syncs the active sources of the configuration with the service's item store, one run at a
    /// time, and tells the broker how each run goes: the process status (Started ... an end
    /// status), each source's steps, each item and its bytes. Files of the monitored folders go
    /// up when new or changed, and the service's items come down into the offline folder when it
    /// is on; contacts of the chosen Outlook folder go up when new or changed, and the service's
    /// contacts missing locally are written back.
    /// </summary>
    public class SyncService : ISyncService
    {
        /// <summary>
        /// Diagnostic trace for skipped runs and unexpected failures; the per-step record of a run
        /// goes to SyncLog instead.
        /// </summary>
        private static readonly TraceSource logger = Tracing.GetDefaultSource();

        private readonly IApplicationConfiguration configuration;
        private readonly IMessageBroker broker;
        private readonly IHistoryService historyService;
        private readonly IOutlookConnector outlookConnector;
        /// <summary>
        /// One client, built from the configuration, is shared by every run; runLock keeps runs
        /// from using it at the same time.
        /// </summary>
        private readonly ItemStoreClient client;
        /// <summary>
        /// Held for the whole of a run, so only one RunLocked executes at once.
        /// </summary>
        private readonly object runLock = new object();
        /// <summary>
        /// Guards isRunning and cancelCompletion only, and is held briefly, so status reads and
        /// cancel requests do not wait for a running sync.
        /// </summary>
        private readonly object stateLock = new object();

        private bool isRunning;

        /// <summary>
        /// Set from the cancel request until the run stops; completed then.
        /// </summary>
        private TaskCompletionSource<object> cancelCompletion;

        /// <summary>
        /// Subscribes to source status changes at construction, so the service reacts to
        /// offline-folder switches from the start.
        /// </summary>
        public SyncService(IApplicationConfiguration configuration, IMessageBroker broker, IHistoryService historyService, IOutlookConnector outlookConnector)
        {
            this.configuration = configuration;
            this.broker = broker;
            this.historyService = historyService;
            this.outlookConnector = outlookConnector;
            this.client = new ItemStoreClient(configuration);

            // A source whose offline folder was switched is synced at once, after any running
            // sync, so the offline folder follows the setting.
            this.broker.Subscribe<ServerSourceStatusChanged>(this, InvocationModel.Synchronous, (s, msg) =>
            {
                // Run is called with waitForRunning true and no reset, so it blocks on runLock;
                // Task.Run keeps that wait off the broker's synchronous dispatch. An inactive
                // source is still skipped by RunLocked.
                Task.Run(() => this.Run(new[] { msg.SourceKey }, null, true));
            });
        }

        public bool IsSyncProcessRunning
        {
            // Reads under stateLock, because RunLocked sets and clears the flag from the sync
            // thread.
            get { lock (this.stateLock) { return this.isRunning; } }
        }

        public bool IsCancelPending
        {
            // True from the first cancel request until the run ends and clears the completion.
            get { lock (this.stateLock) { return this.cancelCompletion != null; } }
        }

        /// <summary>
        /// Milliseconds of the last run, as the tray measures it; kept in the configuration.
        /// </summary>
        public long LastUpdateDuration
        {
            get { return this.configuration.LastUpdateDuration; }
            set { this.configuration.LastUpdateDuration = value; }
        }

        /// <summary>
        /// UTC time of the last run that ended well, or null.
        /// </summary>
        public DateTime? GetLastUpdateTime()
        {
            return this.configuration.LastUpdateTime;
        }

        /// <summary>
        /// Asks the running sync to stop before its next item. The task completes when it has
        /// stopped (at once when none runs).
        /// </summary>
        public Task CancelPendingSyncProcess()
        {
            // Only the first request of a run creates the completion and announces
            // CancelRequested. Later requests get the same task without a second broadcast.
            TaskCompletionSource<object> completion;
            var first = false;
            lock (this.stateLock)
            {
                // With no run in progress there is nothing to stop, so the returned task is
                // already complete.
                if (!this.isRunning)
                {
                    return Task.FromResult<object>(null);
                }

                if (this.cancelCompletion == null)
                {
                    // RunContinuationsAsynchronously keeps the caller's continuations from running
                    // inline on the sync thread when RunLocked calls TrySetResult.
                    this.cancelCompletion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
                    first = true;
                }

                completion = this.cancelCompletion;
            }

            if (first)
            {
                SyncLog.Write("Cancel requested.");
                this.Broadcast(new SyncProcessStatusChanged(SyncProcessStatus.CancelRequested));
            }

            return completion.Task;
        }

        public void Synchronize()
        {
            // waitForRunning is false, so a request made while a run is going is dropped rather
            // than queued.
            this.Run(null, null, false);
        }

        /// <summary>
        /// Makes one side of the contacts source equal to the other, after any running sync.
        /// </summary>
        public void ResetPimSource(string sourceKey, ResetDirection direction)
        {
            // Blocks the caller until any running sync ends and the reset run has finished.
            this.Run(new[] { sourceKey }, direction, true);
        }

        private void Run(IList<string> sourceKeys, ResetDirection? reset, bool waitForRunning)
        {
            // Checked before taking runLock, so a logged-out client neither waits nor broadcasts
            // any status.
            if (!this.configuration.IsLoggedIn)
            {
                logger.Information("Sync skipped: not logged in.");
                return;
            }

            if (waitForRunning)
            {
                // Queued callers (offline-folder switch, reset) wait here for the current run to
                // release the lock.
                Monitor.Enter(this.runLock);
            }
            else if (!Monitor.TryEnter(this.runLock))
            {
                logger.Information("Sync skipped: one is running.");
                return;
            }

            try
            {
                // The lock is released in finally, so a run that throws past RunLocked does not
                // block later runs.
                this.RunLocked(sourceKeys, reset);
            }
            finally
            {
                Monitor.Exit(this.runLock);
            }
        }

        private void RunLocked(IList<string> sourceKeys, ResetDirection? reset)
        {
            lock (this.stateLock)
            {
                // Any cancel left from an earlier request is cleared, so the new run starts with
                // nothing pending.
                this.isRunning = true;
                this.cancelCompletion = null;
            }

            var watch = Stopwatch.StartNew();
            var run = new RunState();
            SyncProcessStatus end;
            SyncLog.Write("Sync started{0}.", reset.HasValue ? " (reset " + reset.Value + ")" : "");

            try
            {
                // CheckSession runs after Started is broadcast, so a failed session check ends
                // through the same catch blocks and end status as any other failure.
                this.Broadcast(new SyncProcessStatusChanged(SyncProcessStatus.Started));
                this.client.CheckSession();
                // With no keys given, every configured source is visited. ToList takes a snapshot
                // of the list before iterating.
                foreach (var key in sourceKeys ?? this.configuration.Sources.ToList())
                {
                    // Cancellation is checked between sources; a request takes effect before the
                    // next source starts.
                    this.ThrowIfCanceled();
                    var source = this.configuration.OpenSourceConfiguration(key);
                    // An unknown key (null source) is skipped. A reset forces the source to sync
                    // even when its behavior is not active.
                    if (source != null && (reset.HasValue || IsActive(source.SyncBehavior)))
                    {
                        this.SyncSource(source, reset, run);
                    }
                }

                this.ThrowIfCanceled();
                // Set only when the loop ends without an exception, item errors included;
                // cancelled and faulted runs keep the previous time.
                this.configuration.LastUpdateTime = DateTime.UtcNow;
                // No uploads, downloads, deletions or item errors give
                // SuccessfulAfterNotNeededSync. Work with at least one item error (such as a file
                // over the size limit) gives Ended. Work without errors gives Completed.
                end = !run.DidWork ? SyncProcessStatus.SuccessfulAfterNotNeededSync
                    : run.HasErrors ? SyncProcessStatus.Ended : SyncProcessStatus.Completed;
            }
            catch (OperationCanceledException)
            {
                // Thrown by ThrowIfCanceled between sources or items, so a cancel never interrupts
                // a transfer already under way.
                end = SyncProcessStatus.Canceled;
            }
            catch (WebException ex)
            {
                // Service and network failures map to a specific fault status; only credential and
                // payment faults also mark the sources.
                end = FaultOf(ex);
                SyncLog.Write("Service call failed: {0}", ex.Message);
                this.SetSourceErrors(end);
            }
            catch (ClientQuotaException)
            {
                // Raised by DownloadAll when a local write finds the disk full.
                end = SyncProcessStatus.FaultedQuotaClientSide;
                SyncLog.Write("Not enough local disk space.");
            }
            catch (Exception ex)
            {
                end = SyncProcessStatus.Faulted;
                SyncLog.Write("Sync failed: {0}", ex.Message);
                logger.Error("Sync failed.", ex);
            }

            // Everything below runs on every path, because each catch block sets end instead of
            // rethrowing.
            SyncLog.Write("Sync ended: {0} ({1} ms).", end, watch.ElapsedMilliseconds);
            TaskCompletionSource<object> completion;
            // The flag is cleared and the completion taken under one lock. A cancel request from
            // here on returns a completed task, and the pending one is not lost.
            lock (this.stateLock)
            {
                this.isRunning = false;
                completion = this.cancelCompletion;
                this.cancelCompletion = null;
            }

            try
            {
                // The end status goes out after isRunning is false, so listeners reacting to it
                // see no run in progress.
                this.Broadcast(new SyncProcessStatusChanged(end));
            }
            finally
            {
                if (completion != null)
                {
                    // Completed in finally, so a caller awaiting the cancel is released even if
                    // the broadcast throws.
                    completion.TrySetResult(null);
                }
            }
        }

        private void SyncSource(ISourceConfiguration source, ResetDirection? reset, RunState run)
        {
            var fileSystem = source as IFileSystemSourceConfiguration;
            var pim = source as IPimSourceConfiguration;
            // A contacts source needs Outlook installed and configured and a chosen folder.
            // Otherwise it is skipped quietly, with no status messages, no error and no
            // LastUpdate.
            if (pim != null && !(this.outlookConnector.IsOutlookInstalled && this.outlookConnector.IsOutlookConfigured && !string.IsNullOrWhiteSpace(pim.FolderPath)))
            {
                SyncLog.Write("{0}: skipped, Outlook is not available or no folder is chosen.", source.Key);
                return;
            }

            SyncLog.Write("{0}: refresh begins.", source.Key);
            // RefreshBegin goes out before listing, so listeners see the source start even if the
            // service call fails.
            this.Broadcast(new SyncSourceStatusChanged(source.Key, SyncSourceStatus.RefreshBegin, 0, 0));
            // Collects this source's item results; AddHistory writes them in finally, so results
            // gathered before a failure or cancel are kept.
            var history = new List<HistoryItem>();
            try
            {
                if (fileSystem != null)
                {
                    this.SyncFolders(fileSystem, run, history);
                }
                else if (pim != null)
                {
                    this.SyncContacts(pim, reset, run, history);
                }

                // Reached only when the sync finished without throwing, so LastUpdate and the
                // cleared error reflect a whole pass.
                source.LastUpdate = DateTime.UtcNow;
                if (source.HasError)
                {
                    source.SetError(SourceErrors.None);
                }

                this.Broadcast(new SyncSourceStatusChanged(source.Key, SyncSourceStatus.RefreshEnd, 0, 0));
            }
            catch (Exception)
            {
                // Quit marks the source as stopped. The rethrow ends the whole run, so later
                // sources are not synced.
                this.Broadcast(new SyncSourceStatusChanged(source.Key, SyncSourceStatus.Quit, 0, 0));
                throw;
            }
            finally
            {
                this.AddHistory(source, history);
            }
        }

        #region folders

        private void SyncFolders(IFileSystemSourceConfiguration source, RunState run, List<HistoryItem> history)
        {
            // Path comparisons here are ordinal and case-sensitive, so "Docs/a.txt" and
            // "docs/a.txt" are different items.
            var key = source.Key;
            var offlineFolder = source.DownloadDirectory;
            // The service's list is keyed by item path. ToDictionary throws ArgumentException on a
            // repeated path, which ends the run as Faulted.
            var remote = this.client.List(key).ToDictionary(i => i.Path, StringComparer.Ordinal);
            var locals = ScanMonitoredFolders(source, offlineFolder);

            var uploads = new List<Upload>();
            // Local files are considered for sending unless the source is download-only.
            if (source.SyncDirection != SyncDirections.Download)
            {
                foreach (var file in locals)
                {
                    RemoteItem item;
                    remote.TryGetValue(file.Path, out item);
                    // A file is unchanged when the service has it with the same size and the same
                    // modified time to the millisecond. Any difference, or a missing item, sends
                    // it again.
                    if (item != null && item.Size == file.Size && SameTime(item.Modified, file.Modified))
                    {
                        continue;
                    }

                    // A limit of zero or less means no limit. Files over it are reported as item
                    // errors and not sent.
                    if (source.SyncItemMaxSize > 0 && file.Size > source.SyncItemMaxSize)
                    {
                        this.ReportTooBig(key, file, run, history);
                        continue;
                    }

                    // The path is copied into a local so the deferred Open lambda opens the same
                    // file when UploadAll reaches it.
                    var fullPath = file.FullPath;
                    uploads.Add(new Upload
                    {
                        Path = file.Path,
                        Name = Path.GetFileName(fullPath),
                        LocalPath = fullPath,
                        Size = file.Size,
                        Modified = file.Modified,
                        Type = item == null ? MediaActivityType.RemoteAdd : MediaActivityType.RemoteUpdate,
                        Open = () => new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)
                    });
                }
            }

            // Runs even with an empty list; UploadAll returns at once without marking the run as
            // having done work.
            this.UploadAll(key, uploads, run, history);

            // Items held in the monitored folders are local already; the offline folder gets
            // the others.
            if (source.OfflineFolderEnabled == "1" && source.SyncDirection != SyncDirections.Upload && !string.IsNullOrEmpty(offlineFolder))
            {
                // The set of item paths already present in the monitored folders; those are never
                // downloaded into the offline folder.
                var localPaths = new HashSet<string>(locals.Select(f => f.Path), StringComparer.Ordinal);
                var downloads = new List<Download>();
                foreach (var item in remote.Values.Where(i => !localPaths.Contains(i.Path)))
                {
                    // Item paths use '/', so "Photos/trip/a.jpg" becomes
                    // offlineFolder\Photos\trip\a.jpg on Windows.
                    var target = Path.Combine(offlineFolder, item.Path.Replace('/', Path.DirectorySeparatorChar));
                    var info = new FileInfo(target);
                    // An offline copy with the service's size and modified time is skipped. The
                    // time matches because Complete stamps each download with the item's time.
                    if (info.Exists && info.Length == item.Size && SameTime(info.LastWriteTimeUtc, item.Modified))
                    {
                        continue;
                    }

                    // Content is written to a ".part" file beside the target and moved into place
                    // only after the download finishes.
                    var part = target + ".part";
                    // Copied into a local for the Complete lambda, which sets this time on the
                    // finished file.
                    var modified = item.Modified;
                    downloads.Add(new Download
                    {
                        Item = item,
                        Name = info.Name,
                        LocalPath = target,
                        Type = info.Exists ? MediaActivityType.LocalUpdate : MediaActivityType.LocalAdd,
                        Create = () =>
                        {
                            // Creates any missing subfolders of the item path before writing the
                            // part file.
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            return File.Create(part);
                        },
                        Complete = stream =>
                        {
                            // An older copy is removed first because File.Move does not overwrite
                            // an existing file.
                            if (File.Exists(target))
                            {
                                File.Delete(target);
                            }

                            File.Move(part, target);
                            // Stamping the service's time makes the next run's SameTime check skip
                            // this file.
                            File.SetLastWriteTimeUtc(target, modified);
                        }
                    });
                }

                this.DownloadAll(key, downloads, run, history);
            }

            // Reached only when the folder sync did not throw, so the pending action stays set
            // after a failed or cancelled run.
            if (this.configuration.OfflineFolderPendingAction)
            {
                this.configuration.OfflineFolderPendingAction = false;
            }
        }

        /// <summary>
        /// The files of the enabled monitored folders (the offline folder left out), each with its
        /// item path: the folder's name, then the path under it.
        /// </summary>
        private static List<LocalFile> ScanMonitoredFolders(IFileSystemSourceConfiguration source, string offlineFolder)
        {
            // The three kinds of monitored folder are cast to their common type so they can be
            // joined into one sequence. Disabled folders and folders without a path are left out.
            var folders = source.GetLocalMonitoredFolders().Cast<FileSystemMonitoredFolder>()
                .Concat(source.GetNetworkMonitoredFolders())
                .Concat(source.GetRemovableMonitoredFolders())
                .Where(f => f.IsEnabled && !string.IsNullOrEmpty(f.FullPath));
            // The trailing separator keeps a sibling like C:\Offline2 from matching the prefix
            // C:\Offline.
            var offline = string.IsNullOrEmpty(offlineFolder) ? null : Path.GetFullPath(offlineFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var files = new List<LocalFile>();
            foreach (var folder in folders)
            {
                // Trailing separators are trimmed so the Substring below removes the root plus
                // exactly one separator.
                var root = Path.GetFullPath(folder.FullPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!Directory.Exists(root))
                {
                    // A missing special folder is created and scanned (empty). Any other missing
                    // folder is logged and skipped, so its items are not treated as local.
                    if (!folder.IsSpecialFolder)
                    {
                        SyncLog.Write("{0}: monitored folder {1} is missing.", source.Key, root);
                        continue;
                    }

                    Directory.CreateDirectory(root);
                }

                try
                {
                    // Enumeration is lazy. If it fails partway, files found before the failure
                    // stay in the list and the other folders are still scanned.
                    foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                    {
                        // Files under the offline folder are left out when it lies inside a
                        // monitored folder; the prefix test ignores case.
                        if (offline != null && path.StartsWith(offline, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        var info = new FileInfo(path);
                        files.Add(new LocalFile
                        {
                            Path = Path.GetFileName(root) + "/" + path.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/'),
                            FullPath = path,
                            Size = info.Length,
                            Modified = info.LastWriteTimeUtc
                        });
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    SyncLog.Write("{0}: cannot read monitored folder {1}: {2}", source.Key, root, ex.Message);
                }
            }

            return files;
        }

        private void ReportTooBig(string sourceKey, LocalFile file, RunState run, List<HistoryItem> history)
        {
            SyncLog.Write("{0}: {1} is over the maximum size ({2} bytes), not sent.", sourceKey, file.Path, file.Size);
            // Recorded as excluded in history, separately from the item error kept in the
            // configuration.
            history.Add(new HistoryItem(MediaActivityType.ItemExcluded, MediaActivityResult.BlockedByExtensionOrSize, Path.GetFileName(file.FullPath), file.FullPath));
            this.ReportItemError(sourceKey, file.FullPath, SourceErrors.ItemTooBig, run);
        }

        #endregion

        #region contacts

        /// <summary>
        /// Contacts new or changed locally go up; the service's contacts missing locally are
        /// written back. A reset makes one side equal to the other, deletions included.
        /// </summary>
        private void SyncContacts(IPimSourceConfiguration source, ResetDirection? reset, RunState run, List<HistoryItem> history)
        {
            var key = source.Key;
            var remote = this.client.List(key).ToDictionary(i => i.Path, StringComparer.Ordinal);
            // Contacts sharing a key are reduced to the first one, so the dictionary below cannot
            // throw on duplicates.
            var locals = this.outlookConnector.GetContacts(source.FolderPath, source.IncludeSubfolders)
                .GroupBy(c => c.Key, StringComparer.Ordinal)
                .Select(g => g.First())
                .ToDictionary(c => c.Key, StringComparer.Ordinal);
            // Each contact is serialized once; the bytes are used both for the hash comparison and
            // as the upload body.
            var contents = locals.Values.ToDictionary(c => c.Key, c => ContactFormat.Write(c), StringComparer.Ordinal);

            // Resetting toward the service deletes service items that have no local contact,
            // before uploads bring the rest into line.
            if (reset == ResetDirection.FrselmeVioToServer)
            {
                foreach (var item in remote.Values.Where(i => !locals.ContainsKey(i.Path)))
                {
                    this.ThrowIfCanceled();
                    this.client.Delete(key, item.Path);
                    run.DidWork = true;
                    history.Add(new HistoryItem(MediaActivityType.RemoteDelete, MediaActivityResult.Success, item.Path, null));
                    SyncLog.Write("{0}: deleted {1} on the service.", key, item.Path);
                }
            }
            else if (reset == ResetDirection.FromServerToClient)
            {
                // Resetting toward the client deletes local contacts the service no longer has.
                foreach (var contact in locals.Values.Where(c => !remote.ContainsKey(c.Key)))
                {
                    this.ThrowIfCanceled();
                    this.outlookConnector.DeleteContact(source.FolderPath, contact.Key);
                    run.DidWork = true;
                    history.Add(new HistoryItem(MediaActivityType.LocalDelete, MediaActivityResult.Success, contact.Name, null));
                    SyncLog.Write("{0}: deleted {1} locally.", key, contact.Key);
                }
            }

            var uploads = new List<Upload>();
            // A reset toward the client sends nothing up; every other case sends new and changed
            // contacts.
            if (reset != ResetDirection.FromServerToClient)
            {
                foreach (var contact in locals.Values)
                {
                    RemoteItem item;
                    var content = contents[contact.Key];
                    // A contact is unchanged when the service's hash equals the hash of its
                    // serialized bytes.
                    if (remote.TryGetValue(contact.Key, out item) && item.Hash == ContactFormat.Hash(content))
                    {
                        continue;
                    }

                    // Size is the serialized length and Modified is the current time, since a
                    // contact has no file time.
                    uploads.Add(new Upload
                    {
                        Path = contact.Key,
                        Name = contact.Name,
                        Size = content.Length,
                        Modified = DateTime.UtcNow,
                        Type = item == null ? MediaActivityType.RemoteAdd : MediaActivityType.RemoteUpdate,
                        Open = () => new MemoryStream(content)
                    });
                }
            }

            this.UploadAll(key, uploads, run, history);

            var downloads = new List<Download>();
            // Nothing comes down when the reset is toward the service.
            if (reset != ResetDirection.FrselmeVioToServer)
            {
                foreach (var item in remote.Values)
                {
                    byte[] content;
                    // Without a reset, only contacts missing locally come down. With a reset
                    // toward the client, a local contact whose hash differs from the service's is
                    // also overwritten.
                    if (contents.TryGetValue(item.Path, out content) && (reset == null || item.Hash == ContactFormat.Hash(content)))
                    {
                        continue;
                    }

                    // Name starts as the item path and is replaced by the contact's name once the
                    // content has been read.
                    var download = new Download
                    {
                        Item = item,
                        Name = item.Path,
                        Type = content == null ? MediaActivityType.LocalAdd : MediaActivityType.LocalUpdate,
                        Create = () => new MemoryStream()
                    };
                    // Assigned after construction because the lambda refers to the download object
                    // itself.
                    download.Complete = stream =>
                    {
                        // ToArray still returns the bytes after the MemoryStream has been disposed
                        // by DownloadAll.
                        var contact = ContactFormat.Read(download.Item.Path, ((MemoryStream)stream).ToArray());
                        this.outlookConnector.SaveContact(source.FolderPath, contact);
                        download.Name = contact.Name;
                    };
                    downloads.Add(download);
                }
            }

            this.DownloadAll(key, downloads, run, history);
        }

        #endregion

        #region transfers

        private void UploadAll(string sourceKey, IList<Upload> uploads, RunState run, List<HistoryItem> history)
        {
            // An empty list leaves DidWork unchanged and sends no UploadBegin.
            if (uploads.Count == 0)
            {
                return;
            }

            run.DidWork = true;
            // UploadBegin carries the item count and the total bytes planned for this source.
            this.Broadcast(new SyncSourceStatusChanged(sourceKey, SyncSourceStatus.UploadBegin, uploads.Count, uploads.Sum(u => u.Size)));
            for (var i = 0; i < uploads.Count; i++)
            {
                // Cancellation is checked before each item; a transfer already started runs to the
                // end.
                this.ThrowIfCanceled();
                var upload = uploads[i];
                // Source key "S1" and item path "Docs/a.txt" give the message key "S1/Docs/a.txt".
                var itemKey = sourceKey + "/" + upload.Path;
                Stream content;
                try
                {
                    // The stream is opened just before sending. A file that cannot be read becomes
                    // an item error, and the loop moves on to the next upload.
                    content = upload.Open();
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    SyncLog.Write("{0}: cannot read {1}: {2}", sourceKey, upload.Path, ex.Message);
                    history.Add(new HistoryItem(upload.Type, MediaActivityResult.UndefinedError, upload.Name, upload.LocalPath));
                    // Contacts have no local path, so their item path is reported instead.
                    this.ReportItemError(sourceKey, upload.LocalPath ?? upload.Path, SourceErrors.UploadFailed, run);
                    continue;
                }

                this.Broadcast(new SyncSourceItemChanged(sourceKey, itemKey, upload.Name, "UPLOADING", SyncDirection.Upload, i + 1, uploads.Count, false));
                this.Broadcast(new TransferStatusChanged(itemKey, "SEND_DATA_BEGIN", upload.Size));
                using (content)
                {
                    // Service failures are not caught here; they leave through SyncSource and end
                    // the run with a fault status.
                    this.client.Upload(sourceKey, upload.Path, content, upload.Size, upload.Modified, sent => this.Broadcast(new TransferStatusChanged(itemKey, "DATA_SENT", sent)));
                }

                this.Broadcast(new TransferStatusChanged(itemKey, "SEND_DATA_END", upload.Size));
                this.Broadcast(new SyncSourceItemChanged(sourceKey, itemKey, upload.Name, "UPLOADED", SyncDirection.Upload, i + 1, uploads.Count, false));
                history.Add(new HistoryItem(upload.Type, MediaActivityResult.Success, upload.Name, upload.LocalPath, upload.Path));
                SyncLog.Write("{0}: uploaded {1} ({2} bytes).", sourceKey, upload.Path, upload.Size);
            }
        }

        private void DownloadAll(string sourceKey, IList<Download> downloads, RunState run, List<HistoryItem> history)
        {
            if (downloads.Count == 0)
            {
                return;
            }

            run.DidWork = true;
            // DownloadBegin carries the count and the service's total size of the items to fetch.
            this.Broadcast(new SyncSourceStatusChanged(sourceKey, SyncSourceStatus.DownloadBegin, downloads.Count, downloads.Sum(d => d.Item.Size)));
            for (var i = 0; i < downloads.Count; i++)
            {
                this.ThrowIfCanceled();
                var download = downloads[i];
                var itemKey = sourceKey + "/" + download.Item.Path;
                this.Broadcast(new SyncSourceItemChanged(sourceKey, itemKey, download.Name, "DOWNLOADING", SyncDirection.Download, i + 1, downloads.Count, false));
                this.Broadcast(new TransferStatusChanged(itemKey, "RECEIVE_DATA_BEGIN", download.Item.Size));
                try
                {
                    Stream target;
                    // The stream is disposed before Complete runs, so a part file is closed before
                    // it is moved.
                    using (target = download.Create())
                    {
                        this.client.Download(sourceKey, download.Item.Path, target, received => this.Broadcast(new TransferStatusChanged(itemKey, "DATA_RECEIVED", received)));
                    }

                    // Complete finishes the item (move into place, or save the contact) and runs
                    // only after the whole content was received.
                    download.Complete(target);
                }
                catch (IOException ex) when (IsDiskFull(ex))
                {
                    // A disk-full error ends the run as FaultedQuotaClientSide. Other IOExceptions
                    // go on to the generic Faulted status.
                    throw new ClientQuotaException();
                }

                this.Broadcast(new TransferStatusChanged(itemKey, "RECEIVE_DATA_END", download.Item.Size));
                this.Broadcast(new SyncSourceItemChanged(sourceKey, itemKey, download.Name, "DOWNLOADED", SyncDirection.Download, i + 1, downloads.Count, false));
                history.Add(new HistoryItem(download.Type, MediaActivityResult.Success, download.Name, download.LocalPath, download.Item.Path));
                SyncLog.Write("{0}: downloaded {1} ({2} bytes).", sourceKey, download.Item.Path, download.Item.Size);
            }
        }

        private static bool IsDiskFull(IOException ex)
        {
            // Only the low 16 bits of HResult are compared; 0x80070070, for example, gives 0x70.
            var code = ex.HResult & 0xFFFF;
            return code == 0x70 || code == 0x27;
        }

        #endregion

        #region errors, history

        /// <summary>
        /// An item that could not be synced: kept in the configuration's volatile source errors,
        /// which the tray shows when the run ends.
        /// </summary>
        private void ReportItemError(string sourceKey, string itemPath, SourceErrors error, RunState run)
        {
            // An item error counts as work and marks the run, so it ends as Ended rather than
            // Completed.
            run.DidWork = true;
            run.HasErrors = true;
            this.configuration.AddVolatileSourceError(sourceKey, error, itemPath);
            this.Broadcast(new ItemValidatorInfo(error));
            this.Broadcast(new ItemValidatorChanged());
        }

        private void SetSourceErrors(SyncProcessStatus fault)
        {
            // Only these two faults are written to the sources; any other fault leaves their
            // errors as they are.
            var error = fault == SyncProcessStatus.FaultedGetTokenAndRefreshCredentials ? SourceErrors.InvalidCredentials
                : fault == SyncProcessStatus.FaultedPaymentRequired ? SourceErrors.AccountHasNoSubscriptions
                : SourceErrors.None;
            if (error == SourceErrors.None)
            {
                return;
            }

            foreach (var key in this.configuration.Sources.ToList())
            {
                var source = this.configuration.OpenSourceConfiguration(key);
                // Only sources with an active behavior get the error; the sources listed for the
                // run are not considered.
                if (source != null && IsActive(source.SyncBehavior))
                {
                    source.SetError(error);
                }
            }
        }

        /// <summary>
        /// One history entry per activity of the source, with its items.
        /// </summary>
        private void AddHistory(ISourceConfiguration source, List<HistoryItem> items)
        {
            if (items.Count == 0)
            {
                return;
            }

            if (source is IPimSourceConfiguration)
            {
                // A contacts source gets one entry for all its items, marked as an error if any
                // item failed.
                var hasErrors = items.Any(i => i.Result != MediaActivityResult.Success);
                this.historyService.Add(
                    new ContactHistoryEntry { EndedOn = DateTime.UtcNow, HasErrors = hasErrors, ItemsCount = items.Count, Type = PimActivityType.ContactSync, Result = hasErrors ? PimActivityResult.Error : PimActivityResult.Success },
                    items.Select(i => new ActivityItemDetails { ItemName = i.Name }).ToList());
                return;
            }

            // Media items are grouped by activity type and result; three uploads that succeeded
            // and one file over the limit give two entries, of three items and one.
            foreach (var activity in items.GroupBy(i => new { i.Type, i.Result }))
            {
                this.historyService.Add(
                    new MediaHistoryEntry { EndedOn = DateTime.UtcNow, HasErrors = activity.Key.Result != MediaActivityResult.Success, ItemsCount = activity.Count(), Type = activity.Key.Type, Result = activity.Key.Result },
                    activity.Select(i => new MediaActivityItemDetails { ItemName = i.Name, LocalPath = i.LocalPath, ItemPath = i.ItemPath, Type = i.Type }).ToList());
            }
        }

        private static SyncProcessStatus FaultOf(WebException ex)
        {
            var code = Rest.ErrorCodeOf(ex);
            if (code == -1)
            {
                return SyncProcessStatus.FaultedNetworkError;
            }

            if (code >= 750 && code <= 757)
            {
                // The codes 750 to 757 map by offset, so 753 gives FaultedLoginForbidden750 + 3;
                // this relies on those statuses being declared in order.
                return SyncProcessStatus.FaultedLoginForbidden750 + (code - 750);
            }

            switch (code)
            {
                case 401:
                    return SyncProcessStatus.FaultedGetTokenAndRefreshCredentials;
                case 402:
                    return SyncProcessStatus.FaultedPaymentRequired;
                case 407:
                    return SyncProcessStatus.FaultedHTTP_407;
                case 507:
                    return SyncProcessStatus.FaultedQuotaServerSide;
            }

            // Any other code falls back to the HTTP status: 503 gives FaultedServerError, 404
            // gives Faulted.
            return (int)Rest.StatusOf(ex).Value >= 500 ? SyncProcessStatus.FaultedServerError : SyncProcessStatus.Faulted;
        }

        #endregion

        internal static bool IsActive(SyncBehaviors behavior)
        {
            // Only these two behaviors are synced without a reset, and only they receive the
            // credential and payment errors.
            return behavior == SyncBehaviors.Active || behavior == SyncBehaviors.EnabledStandard;
        }

        /// <summary>
        /// Equal to the millisecond, as the service keeps the time this client sent.
        /// </summary>
        private static bool SameTime(DateTime a, DateTime b)
        {
            // Both times are turned into Unix milliseconds, so ticks finer than a millisecond do
            // not make a file look changed.
            return Time.UnixTimestampInMillisecs(a) == Time.UnixTimestampInMillisecs(b);
        }

        private void ThrowIfCanceled()
        {
            // Read under stateLock because the request is set from another thread.
            lock (this.stateLock)
            {
                if (this.cancelCompletion != null)
                {
                    throw new OperationCanceledException();
                }
            }
        }

        private void Broadcast(object message)
        {
            this.broker.Broadcast(this, message);
        }

        /// <summary>
        /// Shared by every source of one run; it decides the end status in RunLocked.
        /// </summary>
        private class RunState
        {
            public bool DidWork;
            public bool HasErrors;
        }

        /// <summary>
        /// Path is the '/'-separated item path, and FullPath is the file on disk.
        /// </summary>
        private class LocalFile
        {
            public string Path;
            public string FullPath;
            public long Size;
            public DateTime Modified;
        }

        /// <summary>
        /// Open is deferred so each file is opened only when its turn comes and closed right after
        /// sending.
        /// </summary>
        private class Upload
        {
            public string Path;
            public string Name;
            public string LocalPath;
            public long Size;
            public DateTime Modified;
            public MediaActivityType Type;
            public Func<Stream> Open;
        }

        /// <summary>
        /// Create gives the stream to write into: a part file for folders, a memory buffer for
        /// contacts.
        /// </summary>
        private class Download
        {
            public RemoteItem Item;
            public string Name;
            public string LocalPath;
            public MediaActivityType Type;
            public Func<Stream> Create;

            /// <summary>
            /// Called with the closed stream once the content is in it.
            /// </summary>
            public Action<Stream> Complete;
        }

        /// <summary>
        /// One item's outcome. ItemPath is set only for finished transfers, and LocalPath stays
        /// null for contacts and deletions.
        /// </summary>
        private class HistoryItem
        {
            public HistoryItem(MediaActivityType type, MediaActivityResult result, string name, string localPath, string itemPath = null)
            {
                this.Type = type;
                this.Result = result;
                this.Name = name;
                this.LocalPath = localPath;
                this.ItemPath = itemPath;
            }

            public MediaActivityType Type { get; private set; }
            public MediaActivityResult Result { get; private set; }
            public string Name { get; private set; }
            public string LocalPath { get; private set; }
            public string ItemPath { get; private set; }
        }

        /// <summary>
        /// The local disk has no room for the items to download.
        /// </summary>
        private class ClientQuotaException : Exception
        {
        }
    }
}
