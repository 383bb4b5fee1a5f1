using Ixtelin.Emily.Common;
using System;

namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// Carries the reachability state to event handlers. The setter lets a handler replace it.
    /// </summary>
    public class NetReachabilityEventArgs : EventArgs
    {
        private NetReachability netList;
        public NetReachabilityEventArgs(NetReachability l)
        {
            netList = l;
        }

        public NetReachability NetworkInterfaces
        {
            get { return netList; }
            set { netList = value; }
        }
    }
}
