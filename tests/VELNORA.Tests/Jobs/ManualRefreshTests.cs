using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Castle.MicroKernel.Registration;
using VELNORA.ComponentModel;
using VELNORA.Desktop.Presentation;
using VELNORA.Desktop.Resources.Localization;
using VELNORA.Messaging;
using VELNORA.Model;
using Xunit;

namespace VELNORA.Tests.Jobs
{
    public class ManualRefreshTests
    {
        [Fact]
        public async Task The_tray_refresh_syncs_the_folders_and_keeps_history_and_times()
        {
            using (var program = new ProgramContext())
            {
                var magic = OwnFolders.Use(program, true);
                program.SignIn();
                File.WriteAllText(Path.Combine(magic, "a.txt"), "hello");
                OwnFolders.PutServiceItem(program, "Other/remote.txt", "from service");
                var tray = program.Container.Resolve<ShellNotifyIconViewModel>();
                long duration = 0;
                // The duration is read when Completed is broadcast, so it holds the value saved
                // for this run.
                program.Broker.Subscribe<SyncProcessStatusChanged>(this, (s, m) => { if (m.Status == SyncProcessStatus.Completed) duration = program.Configuration.LastUpdateDuration; });
                var messages = new List<string>();
                // Process and source statuses and the activity types of items and transfers all go
                // into one list as text, which keeps their relative order.
                program.Broker.Subscribe<SyncProcessStatusChanged>(messages, (s, m) => OwnFolders.Add(messages, m.Status.ToString()));
                program.Broker.Subscribe<SyncSourceStatusChanged>(messages, (s, m) => OwnFolders.Add(messages, m.Status.ToString()));
                program.Broker.Subscribe<SyncSourceItemChanged>(messages, (s, m) => OwnFolders.Add(messages, m.ActivityType));
                program.Broker.Subscribe<TransferStatusChanged>(messages, (s, m) => OwnFolders.Add(messages, m.ActivityType));
                // A separate record of process statuses is used to count completed and ended runs
                // later on.
                var statuses = program.Record<SyncProcessStatusChanged>();

                tray.ToggleManualSync();

                Assert.True(OwnFolders.Until(() => OwnFolders.Snapshot(messages).Contains("Completed")));
                // TakeWhile stops at the first Completed. RestartFolderMonitorRequested is left
                // out, and Distinct collapses repeated transfer steps such as DATA_SENT while
                // keeping the order in which each step first appears.
                Assert.Equal(new[]
                {
                    "Started", "RefreshBegin", "UploadBegin", "UPLOADING", "SEND_DATA_BEGIN", "DATA_SENT", "SEND_DATA_END", "UPLOADED",
                    "DownloadBegin", "DOWNLOADING", "RECEIVE_DATA_BEGIN", "DATA_RECEIVED", "RECEIVE_DATA_END", "DOWNLOADED", "RefreshEnd"
                }, OwnFolders.Snapshot(messages).TakeWhile(m => m != "Completed").Where(m => m != "RestartFolderMonitorRequested").Distinct().ToArray());
                Assert.Equal("hello", File.ReadAllText(OwnFolders.ServiceItem(program, "VELNORA/a.txt")));
                // The offline folder is on and the download directory is magic/Offline, so the
                // service item lands at Offline/Other/remote.txt.
                Assert.Equal("from service", File.ReadAllText(Path.Combine(magic, "Offline", "Other", "remote.txt")));
                // The file that was uploaded is not brought back into the offline folder.
                Assert.False(File.Exists(Path.Combine(magic, "Offline", "VELNORA", "a.txt")));
                // Page 0 with size 10 covers both entries.
                var entries = (await program.Container.Resolve<IHistoryService>().LoadHistoryPageAsync(0, 10)).Page.Cast<MediaHistoryEntry>();
                Assert.Equal(new[] { MediaActivityType.LocalAdd, MediaActivityType.RemoteAdd }, entries.Select(e => e.Type).OrderBy(t => t).ToArray());
                Assert.NotNull(program.Configuration.LastUpdateTime);
                Assert.True(duration > 0);
                // The restarted folder monitor's refresh ends with nothing to sync, and that is
                // the last status.
                OwnFolders.WaitForMonitorRefresh(statuses);
                Assert.Equal(SyncProcessStatus.SuccessfulAfterNotNeededSync, OwnFolders.Snapshot(statuses).Last().Status);

                // A same-size edit saved 20 ms after the version sent is sent too (moved in whole, so no run sees another time).
                var edited = Path.Combine(program.Folder, "a.txt");
                File.WriteAllText(edited, "HELLO");
                // "hello" and "HELLO" both have 5 characters, so only the write time, 20 ms later
                // than the synced copy's, tells the two versions apart.
                File.SetLastWriteTimeUtc(edited, File.GetLastWriteTimeUtc(Path.Combine(magic, "a.txt")).AddMilliseconds(20));
                File.Delete(Path.Combine(magic, "a.txt"));
                File.Move(edited, Path.Combine(magic, "a.txt"));
                // A second Completed means the folder monitor picked up the moved-in file and
                // synced it.
                Assert.True(OwnFolders.Until(() => OwnFolders.Snapshot(statuses).Count(m => m.Status == SyncProcessStatus.Completed) == 2));
                Assert.Equal("HELLO", File.ReadAllText(OwnFolders.ServiceItem(program, "VELNORA/a.txt")));
            }
        }

        [Fact]
        public void Toggling_the_tray_during_a_refresh_cancels_it()
        {
            using (var program = new ProgramContext())
            {
                // The offline folder is off here, so the run only uploads the two local files.
                var magic = OwnFolders.Use(program, false);
                program.SignIn();
                File.WriteAllText(Path.Combine(magic, "a.txt"), "one");
                File.WriteAllText(Path.Combine(magic, "b.txt"), "two");
                var tray = program.Container.Resolve<ShellNotifyIconViewModel>();
                // The test waits until the tray sees the network before it starts the run.
                Assert.True(OwnFolders.Until(() => tray.IsNetworkAvailable));
                var atItem = new ManualResetEventSlim();
                var release = new ManualResetEventSlim();
                // The first item message blocks the thread that broadcasts it until the test
                // releases it, for at most 15 s, so the run is held in the middle of its work.
                program.Broker.Subscribe<SyncSourceItemChanged>(this, (s, m) => { if (!atItem.IsSet) { atItem.Set(); release.Wait(15000); } });
                string statusAtCancel = null;
                var sentAtCancel = -1;
                program.Broker.Subscribe<SyncProcessStatusChanged>(this, (s, m) =>
                {
                    if (m.Status == SyncProcessStatus.Canceled)
                    {
                        statusAtCancel = tray.CurrentSyncStatus;
                        // Counts the files in the service's VELNORA folder at the moment of the
                        // cancel.
                        sentAtCancel = Directory.GetFiles(Path.GetDirectoryName(OwnFolders.ServiceItem(program, "VELNORA/a.txt"))).Length;
                    }
                });
                var statuses = program.Record<SyncProcessStatusChanged>();

                tray.ToggleManualSync();
                Assert.True(atItem.Wait(15000));
                // The label is read while the run is held, and it should then offer cancelling.
                var label = tray.ManualSyncLabel;
                // A second toggle while the run is active asks for cancellation before the held
                // item is released.
                tray.ToggleManualSync();
                release.Set();

                Assert.True(OwnFolders.Until(() => OwnFolders.Snapshot(statuses).Any(m => m.Status == SyncProcessStatus.Canceled)));
                Assert.Equal(NotificationIcon.CancelSyncLabel, label);
                // Started, CancelRequested and Canceled must be the first three statuses, with the
                // monitor-restart requests left out.
                Assert.Equal(new[] { SyncProcessStatus.Started, SyncProcessStatus.CancelRequested, SyncProcessStatus.Canceled }, OwnFolders.Snapshot(statuses).Select(m => m.Status).Where(m => m != SyncProcessStatus.RestartFolderMonitorRequested).Take(3).ToArray());
                Assert.Equal(NotificationIcon.RefreshCanceled, statusAtCancel);
                // Only the item that was held finishes, so one of the two files is on the service
                // when the run cancels.
                Assert.Equal(1, sentAtCancel);
                // Waits for the monitor's own refresh to end before the context is disposed.
                OwnFolders.WaitForMonitorRefresh(statuses);
            }
        }
    }

    // The folders source and the history in the test's folder, not in the user's profile where other runs sync.
    internal static class OwnFolders
    {
        public static string Use(ProgramContext program, bool offline)
        {
            // Named and marked as the default, this history service instance replaces the one the
            // installer registered.
            program.Container.Register(Component.For<IHistoryService>().Instance(new HistoryService(Path.Combine(program.Folder, "history"))).Named("own-history").IsDefault());
            var magic = Directory.CreateDirectory(Path.Combine(program.Folder, "VELNORA")).FullName;
            var folders = (IFileSystemSourceConfiguration)program.Configuration.OpenSourceConfiguration("file");
            // ToList copies the folders first, so removing them does not change the sequence being
            // enumerated.
            foreach (var folder in folders.GetLocalMonitoredFolders().ToList())
            {
                folders.RemoveMonitoredFolder(folder);
            }

            folders.AddLocalMonitoredFolder(magic, true, true);
            folders.DownloadDirectory = Path.Combine(magic, "Offline");
            // The setting is stored as the text "1" or "0".
            folders.OfflineFolderEnabled = offline ? "1" : "0";
            return magic;
        }

        public static string ServiceItem(ProgramContext program, string path)
        {
            return Path.Combine(program.Folder, "data", "items", "alice", "file", path.Replace('/', Path.DirectorySeparatorChar));
        }

        public static void PutServiceItem(ProgramContext program, string path, string content)
        {
            var file = ServiceItem(program, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
        }

        public static void Add(List<string> list, string item)
        {
            lock (list)
            {
                list.Add(item);
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so the caller can enumerate it while handlers keep
        /// adding.
        /// </summary>
        public static List<T> Snapshot<T>(List<T> list)
        {
            lock (list)
            {
                return list.ToList();
            }
        }

        public static bool Until(Func<bool> condition)
        {
            // Returns false after 15 s instead of throwing, so callers wrap it in Assert.True.
            return SpinWait.SpinUntil(condition, 15000);
        }

        // The tray restarts the folder monitor after the first run; the monitor's start queues one more refresh.
        public static void WaitForMonitorRefresh(List<SyncProcessStatusChanged> statuses)
        {
            // Two ended runs are the manual one and the one the restarted monitor queues.
            Assert.True(Until(() => Snapshot(statuses).Count(m => m.Status.IsEnded()) == 2));
        }
    }
}
