/*
 * Runs work handed in from any thread on one dedicated background thread. QueueOperation appends
 * the operation and its optional callback to a blocking queue. Run takes the items out in arrival
 * order, executes each against one shared OperationContext, then invokes the callback. A throwing
 * operation or callback is logged and the loop goes on to the next item. The thread starts in the
 * constructor and waits on the queue for as long as the process lives.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using VELNORA.Operations;

namespace VELNORA.ComponentModel
{
    /// <summary>
    /// Runs queued operations one at a time, in order, on its own background thread; the
    /// completion callback gets the operation and the exception it threw (or null).
    /// </summary>
    public class OperationsService : IOperationsService
    {
        private static readonly TraceSource logger = Tracing.GetDefaultSource();

        /// <summary>
        /// Built once from the injected services and passed to every operation, so all operations
        /// share the same context.
        /// </summary>
        private readonly OperationContext context;
        /// <summary>
        /// Each item pairs an operation with its callback, which is null when none was given; Add
        /// may be called from any thread.
        /// </summary>
        private readonly BlockingCollection<Tuple<IOperation, Action<IOperation, Exception>>> queue = new BlockingCollection<Tuple<IOperation, Action<IOperation, Exception>>>();
        private readonly Thread worker;

        public OperationsService(ISyncService syncService, IHistoryService historyService)
        {
            this.context = new OperationContext(syncService, historyService);
            // A background thread does not keep the process alive when the program exits.
            this.worker = new Thread(this.Run) { IsBackground = true, Name = "Operations" };
            this.worker.Start();
        }

        public void QueueOperation(IOperation operation)
        {
            this.QueueOperation(operation, null);
        }

        public void QueueOperation(IOperation operation, Action<IOperation, Exception> completed)
        {
            this.queue.Add(Tuple.Create(operation, completed));
        }

        private void Run()
        {
            // GetConsumingEnumerable blocks while the queue is empty and removes each item as it
            // yields it, so each operation runs once.
            foreach (var item in this.queue.GetConsumingEnumerable())
            {
                // Stays null when Execute returns normally, which is how the callback tells
                // success from failure.
                Exception error = null;
                try
                {
                    item.Item1.Execute(this.context);
                }
                catch (Exception ex)
                {
                    error = ex;
                    logger.TraceEvent(TraceEventType.Error, 0, "Operation {0} failed: {1}", item.Item1.GetType().Name, ex);
                }

                // The callback runs on the worker thread; the next queued operation waits until
                // the callback returns.
                if (item.Item2 != null)
                {
                    // A separate try keeps a failing callback from ending the loop and stopping
                    // all later operations.
                    try
                    {
                        item.Item2(item.Item1, error);
                    }
                    catch (Exception ex)
                    {
                        logger.TraceEvent(TraceEventType.Error, 0, "Completion of operation {0} failed: {1}", item.Item1.GetType().Name, ex);
                    }
                }
            }
        }
    }
}
