/*
 * Connectivity states: COP online, COP offline, or no network at all.
 */
namespace Ixtelin.Storage.COPProtocol
{
    public enum COPNetworkStatus
    {
        COPOnline,
        COPOffline,
        NetworkNotAvailable
    }
}
