/*
 * Checks that OperationsService runs queued operations one after another in queue order. Each
 * operation is reported to the completion callback, and a failed one passes its exception there
 * instead of stopping the queue. A recording ISyncService lists each call it receives, so the test
 * can see which operations reached synchronization and in what order.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VELNORA.ComponentModel;
using VELNORA.Operations;
using Xunit;

namespace VELNORA.Tests.Core
{
    public class OperationsServiceTests
    {
        [Fact]
        public void Operations_run_in_order_and_the_callback_gets_the_failure()
        {
            using (var folder = new TempFolder())
            {
                var sync = new RecordingSyncService();
                var history = new HistoryService(folder.Path);
                var service = new OperationsService(sync, history);
                var completions = new List<Tuple<IOperation, Exception>>();
                // One completion is expected per queued operation. The callback may run on another
                // thread, so the list is locked and the test waits on this countdown.
                var done = new CountdownEvent(3);
                Action<IOperation, Exception> completed = (op, ex) =>
                {
                    lock (completions)
                    {
                        completions.Add(Tuple.Create(op, ex));
                    }

                    done.Signal();
                };

                var refresh = new ManualRefreshOperation();
                var reset = new PimSourceResetOperation("contact", ResetDirection.FromServerToClient);
                var clear = new ClearHistoryOperation();
                // Set before queuing, so the reset throws whenever it runs.
                sync.FailReset = true;
                service.QueueOperation(refresh, completed);
                service.QueueOperation(reset, completed);
                service.QueueOperation(clear, completed);

                // Ten seconds bounds the wait; false here means some operation never completed.
                Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
                Assert.Equal(new IOperation[] { refresh, reset, clear }, completions.ConvertAll(c => c.Item1));
                Assert.Null(completions[0].Item2);
                Assert.IsType<InvalidOperationException>(completions[1].Item2);
                Assert.Null(completions[2].Item2);
                // Clearing history makes no sync call, so only two entries are recorded.
                Assert.Equal(new[] { "sync", "reset contact FromServerToClient" }, sync.Calls);
            }
        }

        /// <summary>
        /// Implements ISyncService with fixed answers; only Synchronize and ResetPimSource do work,
        /// each appending a line to Calls.
        /// </summary>
        private class RecordingSyncService : ISyncService
        {
            public readonly List<string> Calls = new List<string>();

            public bool FailReset { get; set; }
            public bool IsSyncProcessRunning { get { return false; } }
            public bool IsCancelPending { get { return false; } }
            public long LastUpdateDuration { get; set; }

            public DateTime? GetLastUpdateTime()
            {
                return null;
            }

            public Task CancelPendingSyncProcess()
            {
                return Task.FromResult(0);
            }

            public void Synchronize()
            {
                this.Calls.Add("sync");
            }

            public void ResetPimSource(string sourceKey, ResetDirection direction)
            {
                this.Calls.Add("reset " + sourceKey + " " + direction);
                if (this.FailReset)
                {
                    throw new InvalidOperationException("reset failed");
                }
            }
        }
    }
}
