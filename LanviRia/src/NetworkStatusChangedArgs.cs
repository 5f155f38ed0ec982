/*
 * Immutable event payload with one flag, fixed at construction, telling whether the network is
 * available.
 */
using System;

namespace LanviRia
{
    public class NetworkStatusChangedArgs : EventArgs
    {
        private bool isAvailable;

        public NetworkStatusChangedArgs(bool isAvailable)
        {
               this.isAvailable = isAvailable;
        }

        public bool IsAvailable
        {
            get { return isAvailable; }
        }
    }
}
