/*
 * Save outcomes run from 0 to 9 in order; only Success (1) and Success_QueuedForServer (2) carry
 * the Success prefix.
 */
namespace Ixtelin.Storage
{
    public enum Storage_SaveResult
    {
        Unknown,
        Success,
        Success_QueuedForServer,
        Failed_AccessDenied,
        Failed_NotAuthenticated,
        Failed_ServerNotAvailable,
        Failed_MaxDataSizeExceeded,
        Failed_ConflictDetected,
        Failed_QueuedForServer,
        Failed_Unknown
    }
}
