namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// Whether the network can be reached, as carried by NetReachabilityEventArgs.
    /// </summary>
    public enum NetReachability
    {
        NotReachable = 0,
        Reachable = 1
    }
}
