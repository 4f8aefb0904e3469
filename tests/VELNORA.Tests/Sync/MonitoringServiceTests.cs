/*
 * Drives the monitoring service over a real temporary folder, with an operations service that only
 * records and a broker that delivers on the calling thread. Starting must queue an operation at
 * once. A new file in the watched folder must queue a ManualRefreshOperation. A sync start that
 * follows a change to the monitored folders must be answered with a restart request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Topics.Radical.ComponentModel;
using Topics.Radical.ComponentModel.Messaging;
using VELNORA.ComponentModel;
using VELNORA.Messaging;
using VELNORA.Operations;
using VELNORA.Tests.Core;
using Xunit;

namespace VELNORA.Tests.Sync
{
    public class MonitoringServiceTests
    {
        [Fact]
        public async Task The_start_and_a_new_file_in_a_monitored_folder_queue_a_refresh_and_new_folders_ask_for_a_restart()
        {
            using (var temp = new TempFolder())
            {
                var configuration = new ApplicationConfiguration(Path.Combine(temp.Path, "client"));
                configuration.Initialize();
                var folders = (IFileSystemSourceConfiguration)configuration.OpenSourceConfiguration("file");
                foreach (var folder in folders.GetLocalMonitoredFolders())
                {
                    folders.RemoveMonitoredFolder(folder);
                }

                var watched = Directory.CreateDirectory(Path.Combine(temp.Path, "Photos")).FullName;
                folders.AddLocalMonitoredFolder(watched, true, false);
                var operations = new RecordingOperations();
                var broker = new MessageBroker(new InlineDispatcher());
                var statuses = new List<SyncProcessStatus>();
                // Because dispatch is inline, this list also holds the test's own broadcasts, in
                // the order they were sent.
                broker.Subscribe<SyncProcessStatusChanged>(this, (s, m) => statuses.Add(m.Status));
                var monitor = new MonitoringService(configuration, operations, broker);

                await monitor.StartAsync();
                // WaitOne(0) checks, without waiting, that StartAsync queued something; the
                // auto-reset event also consumes that signal, so the next wait needs a new queue
                // call.
                Assert.True(operations.Queued.WaitOne(0));
                File.WriteAllText(Path.Combine(watched, "new.txt"), "new");

                Assert.True(operations.Queued.WaitOne(15000));
                Assert.IsType<ManualRefreshOperation>(operations.Operation);

                broker.Broadcast(this, new SyncProcessStatusChanged(SyncProcessStatus.Started));
                folders.AddLocalMonitoredFolder(Directory.CreateDirectory(Path.Combine(temp.Path, "Music")).FullName, true, false);
                // Only this second Started follows a folder change, and the restart request is
                // expected right after it.
                broker.Broadcast(this, new SyncProcessStatusChanged(SyncProcessStatus.Started));

                Assert.Equal(new[] { "Started", "Started", "RestartFolderMonitorRequested" }, statuses.Select(x => x.ToString()));
                await monitor.StopAsync();
            }
        }

        private class RecordingOperations : IOperationsService
        {
            public readonly AutoResetEvent Queued = new AutoResetEvent(false);

            public IOperation Operation { get; private set; }

            public void QueueOperation(IOperation operation)
            {
                this.QueueOperation(operation, null);
            }

            /// <summary>
            /// Keeps only the latest operation and signals; it never runs the operation or calls
            /// completed.
            /// </summary>
            public void QueueOperation(IOperation operation, Action<IOperation, Exception> completed)
            {
                this.Operation = operation;
                this.Queued.Set();
            }
        }

        private class InlineDispatcher : IDispatcher
        {
            public void Dispatch(Action action)
            {
                // Runs each action at once on the caller's thread, so subscribers finish before
                // Broadcast returns.
                action();
            }
        }
    }
}
