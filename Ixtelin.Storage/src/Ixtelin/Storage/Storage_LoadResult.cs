/*
 * Load outcomes run from 0 to 5, then Failed_Unknown is pinned at 7, which makes Conflicted 8; no
 * member is 6.
 */
namespace Ixtelin.Storage
{
    public enum Storage_LoadResult
    {
        Unknown,
        Success,
        Failed_DataNotFound,
        Failed_AccessDenied,
        Failed_NotAuthenticated,
        Failed_ServerNotAvailable,
        Failed_Unknown = 7,
        Conflicted
    }
}
