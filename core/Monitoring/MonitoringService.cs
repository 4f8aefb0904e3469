/*
 * Keeps one recursive FileSystemWatcher per enabled, existing folder of the active file-system
 * sources. A one-second one-shot timer folds each burst of events into a single queued
 * ManualRefreshOperation. StartAsync rebuilds the watchers and the offline-folder list under
 * syncRoot, then queues a refresh. StopAsync disposes the watchers and clears the watched list. On
 * each sync start, the broker subscription compares the configured folders with the watched ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Diagnostics;
using VELNORA.Messaging;
using VELNORA.Model;
using VELNORA.Operations;
using VELNORA.Sync;

namespace VELNORA.ComponentModel
{
    /// <summary>
    /// Watches the enabled monitored folders of the active file-system sources and queues a
    /// refresh when it starts and when something in them changes (once a burst of changes has
    /// settled). The offline
    /// folders, which the sync itself fills, are not watched. When a sync starts while the
    /// configured folders differ from the watched ones, it asks for a monitor restart.
    /// </summary>
    public class MonitoringService : IMonitoringService
    {
        private static readonly TraceSource logger = Tracing.GetDefaultSource();

        /// <summary>
        /// Quiet time after the last change before the refresh is queued.
        /// </summary>
        private static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(1);

        private readonly IApplicationConfiguration configuration;
        private readonly IOperationsService operationsService;
        private readonly IMessageBroker broker;
        private readonly object syncRoot = new object();
        private readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Shared by all watchers; OnChanged re-arms it and StopWatchers disarms it.
        /// </summary>
        private readonly Timer settleTimer;
        /// <summary>
        /// Always replaced by a new list, never changed in place, so a reference read under the
        /// lock stays consistent.
        /// </summary>
        private List<string> watchedFolders = new List<string>();
        private List<string> offlineFolders = new List<string>();

        public MonitoringService(IApplicationConfiguration configuration, IOperationsService operationsService, IMessageBroker broker)
        {
            this.configuration = configuration;
            this.operationsService = operationsService;
            this.broker = broker;
            // Created with infinite due time and period, so it never fires until OnChanged arms
            // it; the callback runs on a thread-pool thread.
            this.settleTimer = new Timer(s => this.QueueRefresh(), null, Timeout.Infinite, Timeout.Infinite);

            this.broker.Subscribe<SyncProcessStatusChanged>(this, InvocationModel.Synchronous, (s, msg) =>
            {
                // Both lists come from ReadFolders, which returns distinct paths sorted
                // case-insensitively, so the same folders compare equal in the same order. After
                // StopAsync the watched list is empty, so any configured folder triggers a
                // request.
                if (msg.Status == SyncProcessStatus.Started && !this.ReadFolders().SequenceEqual(this.WatchedFolders))
                {
                    // This handler also receives its own broadcast, but it acts only on Started,
                    // so the broadcast does not loop.
                    this.broker.Broadcast(this, new SyncProcessStatusChanged(SyncProcessStatus.RestartFolderMonitorRequested));
                }
            });
        }

        public Task StartAsync()
        {
            return Task.Run(() =>
            {
                lock (this.syncRoot)
                {
                    // Disposes the watchers of an earlier start and cancels a pending timer, so a
                    // second start does not leave duplicate watchers firing.
                    this.StopWatchers();
                    this.watchedFolders = this.ReadFolders();
                    this.offlineFolders = this.ReadOfflineFolders();
                    // The first sync creates a missing magic (special) folder only after this start:
                    // created here, it is watched from the start.
                    foreach (var folder in this.ActiveSources().SelectMany(s => s.GetLocalMonitoredFolders()).Where(f => f.IsEnabled && f.IsSpecialFolder))
                    {
                        Directory.CreateDirectory(folder.FullPath);
                    }

                    // Missing folders get no watcher but stay in watchedFolders, so the folder
                    // comparison at sync start still matches the configuration.
                    foreach (var folder in this.watchedFolders.Where(Directory.Exists))
                    {
                        // IncludeSubdirectories makes a change anywhere below the folder count as
                        // well.
                        var watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true };
                        watcher.Created += this.OnChanged;
                        watcher.Changed += this.OnChanged;
                        watcher.Deleted += this.OnChanged;
                        watcher.Renamed += this.OnChanged;
                        watcher.EnableRaisingEvents = true;
                        this.watchers.Add(watcher);
                    }

                    logger.Information("Folder monitor watching {0} folder(s).", this.watchers.Count);
                }

                // What changed while nothing watched (before the start, or for folders just
                // added) is picked up by a first refresh.
                this.QueueRefresh();
            });
        }

        public Task StopAsync()
        {
            return Task.Run(() =>
            {
                lock (this.syncRoot)
                {
                    // Under the same lock as OnChanged, so no event can re-arm the timer between
                    // disposal and the timer being disarmed.
                    this.StopWatchers();
                    this.watchedFolders = new List<string>();
                }
            });
        }

        private List<string> WatchedFolders
        {
            get { lock (this.syncRoot) { return this.watchedFolders; } }
        }

        private void StopWatchers()
        {
            foreach (var watcher in this.watchers)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }

            this.watchers.Clear();
            // Disarming here prevents a refresh that was already scheduled from being queued after
            // a stop or restart.
            this.settleTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            lock (this.syncRoot)
            {
                // Events from a watcher no longer in the list, raised after a restart removed it,
                // are dropped. Offline paths end with a separator, so D:\Off\ matches D:\Off\a.jpg
                // but not D:\Office\a.jpg.
                if (this.offlineFolders.Any(f => e.FullPath.StartsWith(f, StringComparison.OrdinalIgnoreCase)) || !this.watchers.Contains(sender))
                {
                    return;
                }

                // Each event pushes the single firing one second ahead. For example, events at 0,
                // 0.4 and 0.9 s lead to one refresh at about 1.9 s.
                this.settleTimer.Change(SettleTime, Timeout.InfiniteTimeSpan);
            }
        }

        private void QueueRefresh()
        {
            logger.Information("Folder monitor: queueing a refresh.");
            // Called both from the timer thread and from the StartAsync task, so two refreshes can
            // be queued close together.
            this.operationsService.QueueOperation(new ManualRefreshOperation());
        }

        private IEnumerable<IFileSystemSourceConfiguration> ActiveSources()
        {
            // Sources whose configuration is not a file-system one, or whose behavior is not
            // active, are dropped. ToList opens each configuration once per call.
            return this.configuration.Sources
                .Select(key => this.configuration.OpenSourceConfiguration(key) as IFileSystemSourceConfiguration)
                .Where(s => s != null && SyncService.IsActive(s.SyncBehavior))
                .ToList();
        }

        private List<string> ReadFolders()
        {
            // Merges local, network and removable folders into one list and drops disabled folders
            // and empty paths.
            return this.ActiveSources()
                .SelectMany(s => s.GetLocalMonitoredFolders().Cast<FileSystemMonitoredFolder>().Concat(s.GetNetworkMonitoredFolders()).Concat(s.GetRemovableMonitoredFolders()))
                .Where(f => f.IsEnabled && !string.IsNullOrEmpty(f.FullPath))
                .Select(f => f.FullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private List<string> ReadOfflineFolders()
        {
            // GetFullPath resolves relative paths. Trimming and then appending one separator
            // leaves exactly one trailing separator for the prefix test in OnChanged.
            return this.ActiveSources()
                .Where(s => !string.IsNullOrEmpty(s.DownloadDirectory))
                .Select(s => Path.GetFullPath(s.DownloadDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar)
                .ToList();
        }
    }
}
