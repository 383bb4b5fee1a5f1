/*
 * Network event codes grouped by tens: link state 1 and 2, transmit 10 to 12, sync 20 and 21, sync
 * required 31.
 */
namespace Ixtelin.Storage
{
    public enum NetworkStatus
    {
        NETWORK_ISUP = 1,
        NETWORK_ISDOWN,
        NETWORK_TRANSMIT_BEGIN = 10,
        NETWORK_TRANSMIT_COMPLETE_OK,
        NETWORK_TRANSMIT_COMPLETE_ERROR,
        NETWORK_SYNC_BEGIN = 20,
        NETWORK_SYNC_COMPLETE = 21,
        NETWORK_SYNC_REQUIRED = 31
    }
}
