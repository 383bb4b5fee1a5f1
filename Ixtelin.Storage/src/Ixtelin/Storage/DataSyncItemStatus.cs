/*
 * Compares the local and server copies of an item; Empty is zero, the default value.
 */
namespace Ixtelin.Storage
{
    public enum DataSyncItemStatus
    {
        Empty,
        SameTime,
        LocalIsNewer,
        ServerIsNewer,
        LocalOnly,
        ServerOnly,
        ServerDelete,
        LocalDelete,
        Conflict
    }
}
