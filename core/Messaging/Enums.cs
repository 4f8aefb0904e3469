/*
 * Names the states of a whole sync run, the stages of one source's run and the two directions of
 * item transfer. IsEnded splits run states into ones that close a run and ones that leave it open.
 * Members without explicit values number from zero in declaration order, so inserting a member
 * shifts the value of every later one.
 */
namespace VELNORA.Messaging
{
    public enum SyncProcessStatus
    {
        Started,
        Canceled,
        Ended,
        Completed,
        CancelRequested,
        CancelPending,
        FaultedQuotaServerSide,
        FaultedQuotaClientSide,
        Faulted,
        FaultedServerError,
        FaultedGetTokenAndRefreshCredentials,
        FaultedHTTP_407,
        FaultedPaymentRequired,
        FaultedLoginForbidden750,
        FaultedLoginForbidden751,
        FaultedLoginForbidden752,
        FaultedLoginForbidden753,
        FaultedLoginForbidden754,
        FaultedLoginForbidden755,
        FaultedLoginForbidden756,
        FaultedLoginForbidden757,
        FaultedAppVersionLicenceDisabled,
        FaultedUserSyncForbidden,
        SuccessfulAfterNotNeededSync,
        RestartFolderMonitorRequested,
        FaultedNetworkError
    }

    public enum SyncSourceStatus
    {
        RefreshBegin,
        UploadBegin,
        DownloadBegin,
        RefreshEnd,
        Ended,
        Quit
    }

    public enum SyncDirection
    {
        Upload,
        Download
    }

    public static class SyncProcessStatusExtensions
    {
        /// <summary>
        /// Tells whether the status closes a sync run (normally, canceled or faulted).
        /// </summary>
        public static bool IsEnded(this SyncProcessStatus status)
        {
            // Only these four states leave a run open; every other status counts as ended,
            // including SuccessfulAfterNotNeededSync and all Faulted states. A new member that
            // does not close a run must be added to these cases, or the default will report it as
            // ended.
            switch (status)
            {
                case SyncProcessStatus.Started:
                case SyncProcessStatus.CancelRequested:
                case SyncProcessStatus.CancelPending:
                case SyncProcessStatus.RestartFolderMonitorRequested:
                    return false;
                default:
                    return true;
            }
        }
    }
}
