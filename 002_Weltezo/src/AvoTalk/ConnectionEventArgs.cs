/*
 * Event data naming the AvoTalkDevice an event concerns; only this assembly can construct it.
 */
using System;

namespace Weltezo.AvoTalk
{
    class ConnectionEventArgs : EventArgs
    {
        private AvoTalkDevice device;
        public AvoTalkDevice Device
        {
            get { return device; }
            set { device = value; }
        }
     
        internal ConnectionEventArgs(AvoTalkDevice ConnectedDevice)
        {
            Device = ConnectedDevice;
        }
    }
}
