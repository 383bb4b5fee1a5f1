/*
 * Returned by a DataSyncConflict callback to choose server, local, or later resolution.
 */
namespace Ixtelin.Storage
{
    public enum DataSyncAction
    {
        PreferServer,
        PreferLocal,
        ResolveLater
    }
}
