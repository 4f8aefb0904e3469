/*
 * Message types passed through the message broker, which dispatches on the type. The classes with
 * no members are bare signals whose arrival is the whole message. The others carry sync progress,
 * transfer and status data. Apart from SendLogStatusChanged, each one fills its properties once in
 * the constructor and exposes them read-only afterwards.
 */
using VELNORA.ComponentModel;

namespace VELNORA.Messaging
{
    /// <summary>
    /// Carries no data; subscribers react to receiving this type at all.
    /// </summary>
    public class NetworkAvailableMessage
    {
    }

    public class NetworkUnavailableMessage
    {
    }

    public class UserLoggedIn
    {
    }

    public class UserLoggedOff
    {
    }

    public class ItemValidatorChanged
    {
    }

    /// <summary>
    /// Also broadcast with RestartFolderMonitorRequested by the folder monitor when the configured
    /// folders differ from the watched ones at the start of a run.
    /// </summary>
    public class SyncProcessStatusChanged
    {
        public SyncProcessStatusChanged(SyncProcessStatus status)
        {
            this.Status = status;
        }

        public SyncProcessStatus Status { get; private set; }
    }

    public class SyncSourceItemChanged
    {
        /// <summary>
        /// itemIndex is the position of this item among totalItemsCount items of the source, which
        /// gives the progress of that source. With reportOnly set, the activity is reported without
        /// a transfer.
        /// </summary>
        public SyncSourceItemChanged(string sourceKey, string itemKey, string itemName, string activityType, SyncDirection syncDirection, int itemIndex, int totalItemsCount, bool reportOnly)
        {
            this.SourceKey = sourceKey;
            this.ItemKey = itemKey;
            this.ItemName = itemName;
            this.ActivityType = activityType;
            this.SyncDirection = syncDirection;
            this.ItemIndex = itemIndex;
            this.TotalItemsCount = totalItemsCount;
            this.ReportOnly = reportOnly;
        }

        public string SourceKey { get; private set; }
        public string ItemKey { get; private set; }
        public string ItemName { get; private set; }

        /// <summary>UPLOADING, UPLOADED, DOWNLOADING, DOWNLOADED, or another activity reported only.</summary>
        public string ActivityType { get; private set; }
        public SyncDirection SyncDirection { get; private set; }
        public int ItemIndex { get; private set; }
        public int TotalItemsCount { get; private set; }
        public bool ReportOnly { get; private set; }
    }

    /// <summary>
    /// Size is a long so that files larger than 2 GB can be reported.
    /// </summary>
    public class TransferStatusChanged
    {
        public TransferStatusChanged(string itemKey, string activityType, long size)
        {
            this.ItemKey = itemKey;
            this.ActivityType = activityType;
            this.Size = size;
        }

        public string ItemKey { get; private set; }

        /// <summary>SEND_DATA_BEGIN, DATA_ALREADY_SENT, DATA_SENT, SEND_DATA_END and the RECEIVE_ counterparts.</summary>
        public string ActivityType { get; private set; }
        public long Size { get; private set; }
    }

    /// <summary>
    /// TotalItems and TotalSize describe the whole source at the stage given by Status.
    /// </summary>
    public class SyncSourceStatusChanged
    {
        public SyncSourceStatusChanged(string sourceKey, SyncSourceStatus status, int totalItems, long totalSize)
        {
            this.SourceKey = sourceKey;
            this.Status = status;
            this.TotalItems = totalItems;
            this.TotalSize = totalSize;
        }

        public string SourceKey { get; private set; }
        public SyncSourceStatus Status { get; private set; }
        public int TotalItems { get; private set; }
        public long TotalSize { get; private set; }
    }

    /// <summary>
    /// Unlike ItemValidatorChanged, which only signals a change, this message carries the resulting
    /// SourceErrors value.
    /// </summary>
    public class ItemValidatorInfo
    {
        public ItemValidatorInfo(SourceErrors status)
        {
            this.Status = status;
        }

        public SourceErrors Status { get; private set; }
    }

    public class UpdateCompleted
    {
        /// <summary>
        /// The upgrade exit codes the tray acts on.
        /// </summary>
        public enum UpdateCompletedCode
        {
            /// <summary>
            /// The explicit number ties this member to the integer code the update returns.
            /// CodeFromUpdate is a plain int, so test it with a cast, for example CodeFromUpdate ==
            /// (int)UpdateCompletedCode.OfflineFolderChanged.
            /// </summary>
            OfflineFolderChanged = 13
        }

        public UpdateCompleted(int codeFromUpdate)
        {
            this.CodeFromUpdate = codeFromUpdate;
        }

        public int CodeFromUpdate { get; private set; }
    }

    /// <summary>
    /// The only message with a public setter: the sender fills Label after construction.
    /// </summary>
    public class SendLogStatusChanged
    {
        public string Label { get; set; }
    }

    public class ServerSourceStatusChanged
    {
        public ServerSourceStatusChanged(string sourceKey)
        {
            this.SourceKey = sourceKey;
        }

        public string SourceKey { get; private set; }
    }
}
