/*
 * Callback type that receives the final DataSyncStatus of a sync and returns nothing.
 */
namespace Ixtelin.Storage
{
    public delegate void DataSyncCompleteDelegate(DataSyncStatus status);
}
