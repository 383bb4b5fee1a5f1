/*
 * Outcome of a sync, passed to DataSyncCompleteDelegate; Pending is zero, the default.
 */
namespace Ixtelin.Storage
{
    public enum DataSyncStatus
    {
        Pending,
        SyncComplete,
        NotLoggedIn,
        OfflineMode,
        NetworkError,
        FailedUnspecifiedError,
        FailedConflicts,
        Cancelled
    }
}
