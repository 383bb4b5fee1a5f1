/*
 * Callback type that is given a DataSyncer and returns the DataSyncAction to take.
 */
namespace Ixtelin.Storage
{
    public delegate DataSyncAction DataSyncConflict(DataSyncer syncRequest);
}
