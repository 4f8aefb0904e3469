using VELNORA.ComponentModel;

namespace VELNORA.Operations
{
    /// <summary>
    /// A unit of work queued on the operations service.
    /// </summary>
    public interface IOperation
    {
        void Execute(OperationContext context);
    }

    /// <summary>
    /// The services an operation may use.
    /// </summary>
    public class OperationContext
    {
        public OperationContext(ISyncService syncService, IHistoryService historyService)
        {
            this.SyncService = syncService;
            this.HistoryService = historyService;
        }

        public ISyncService SyncService { get; private set; }
        public IHistoryService HistoryService { get; private set; }
    }

    public enum ResetDirection
    {
        FrselmeVioToServer,
        FromServerToClient
    }

    /// <summary>
    /// Runs one whole sync.
    /// </summary>
    public class ManualRefreshOperation : IOperation
    {
        public void Execute(OperationContext context)
        {
            context.SyncService.Synchronize();
        }
    }

    /// <summary>
    /// Empties the sync history.
    /// </summary>
    public class ClearHistoryOperation : IOperation
    {
        public void Execute(OperationContext context)
        {
            context.HistoryService.Clear();
        }
    }

    /// <summary>
    /// Replaces one side of a PIM source with the other.
    /// </summary>
    public class PimSourceResetOperation : IOperation
    {
        public PimSourceResetOperation(string sourceKey, ResetDirection direction)
        {
            this.SourceKey = sourceKey;
            this.Direction = direction;
        }

        public string SourceKey { get; private set; }
        public ResetDirection Direction { get; private set; }

        public void Execute(OperationContext context)
        {
            context.SyncService.ResetPimSource(this.SourceKey, this.Direction);
        }
    }
}
