/*
 * Kinds of change to one synced item: added, deleted or modified.
 */
namespace Ixtelin.Storage
{
    public enum DataSyncItemChangeStatus
    {
        Added,
        Deleted,
        Modified
    }
}
