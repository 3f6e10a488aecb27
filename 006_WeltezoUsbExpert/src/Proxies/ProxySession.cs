/*
 * Groups the panel, LED and hub proxies for one remote host. The constructor only creates the
 * proxies. Connect then links each proxy to its matching publisher from a ProxyManager, and
 * Disconnect, also reached through Dispose, closes them in the same order.
 */
namespace Weltezo.UsbExpert.Proxies
{
    #region Using Directives

    using System;
    using System.ServiceModel;

    #endregion

    internal class ProxySession : IDisposable
    {
        #region Fields

        private string hostname;

        private AcwPanelProxy panel;

        private AcwHubProxy hub;

        private AcwLedProxy leds;

        #endregion Fields

        #region Constructors

        public ProxySession(string remoteHostName)
        {
            // The host name is fixed at construction and reused by every proxy in Connect.
            this.Hostname = remoteHostName;

            this.Panel = new AcwPanelProxy();
            this.Leds  = new AcwLedProxy();
            this.Hub   = new AcwHubProxy();
        }

        #endregion Constructors

        #region Properties

        public string Hostname
        {
            get
            {
                return this.hostname;
            }

            set
            {
                this.hostname = value;
            }
        }

        public AcwPanelProxy Panel
        {
            get
            {
                return this.panel;
            }

            set
            {
                this.panel = value;
            }
        }

        public AcwHubProxy Hub
        {
            get
            {
                return this.hub;
            }

            set
            {
                this.hub = value;
            }
        }

        public AcwLedProxy Leds
        {
            get
            {
                return this.leds;
            }

            set
            {
                this.leds = value;
            }
        }

        #endregion Properties

        #region Methods

        public void Connect(ProxyManager manager)
        {
            // Order matters on failure: if one proxy's Connect throws, the ones after it stay
            // unconnected. The hub goes last, and its Connect also replays the publisher's current
            // panels to the remote side.
            this.Panel.Connect(this.Hostname, manager.Panel);
            this.Leds.Connect (this.Hostname, manager.Leds);
            this.Hub.Connect  (this.Hostname, manager.Hub);
        }

        public void Disconnect()
        {
            // Each proxy's Disconnect is called whether or not Connect reached it, since the
            // proxies exist from construction.
            this.Panel.Disconnect();
            this.Leds.Disconnect();
            this.Hub.Disconnect();
        }

        public void Dispose()
        {
            this.Disconnect();
        }

        #endregion Methods
    }
}
