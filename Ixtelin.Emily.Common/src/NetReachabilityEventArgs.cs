/*
 * Carries one NetReachability value as event data; the NetworkInterfaces property reads or
 * replaces that same value.
 */
using Ixtelin.Emily.Common;
using System;

namespace Ixtelin.Emily.Common
{
    public class NetReachabilityEventArgs : EventArgs
    {
        private NetReachability reachability;
        public NetReachabilityEventArgs(NetReachability reachability)
        {
            this.reachability = reachability;
        }

        /// <summary>
        /// All handlers of one event receive this same instance.
        /// </summary>
        public NetReachability NetworkInterfaces
        {
            get { return reachability; }
            set { reachability = value; }
        }
    }
}
