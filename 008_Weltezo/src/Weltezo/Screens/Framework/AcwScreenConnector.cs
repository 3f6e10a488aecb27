/*
 * Connects a Screens device and a Hub, connecting each one only if it is not already connected,
 * and then raises Connected. The event is raised on every call, even when both were already
 * connected. Disconnecting always calls Disconnect on both.
 */
using System;
using Weltezo.Branolia.UsbExpert;

namespace Weltezo.Screens.Framework
{
    public class AcwScreenConnector
    {
        public Hub AcwHub
        {
            get { return acwHub; }
            protected set { acwHub = value; }
        }

        public Weltezo.Branolia.UsbExpert.Screens AcwScreen
        {
            get { return acwScreen; }
            protected set { acwScreen = value; }
        }

        public event EventHandler Connected;

        public AcwScreenConnector()
        {

        }

        public void ConnectToAcw()
        {
            if (!AcwScreen.Connected)
                AcwScreen.Connect();

            if (!AcwHub.Connected)
                AcwHub.Connect();

            if (Connected != null)
                Connected(this, EventArgs.Empty);
        }

        public void DisconnectFromAcw()
        {
            AcwScreen.Disconnect();
            AcwHub.Disconnect();
        }

        Weltezo.Branolia.UsbExpert.Screens acwScreen = new Weltezo.Branolia.UsbExpert.Screens();
        /// <summary>
        /// Static, so every connector shares this one Hub, and disconnecting through any connector
        /// disconnects it for all of them.
        /// </summary>
        static Hub acwHub = new Hub();
    }
}
