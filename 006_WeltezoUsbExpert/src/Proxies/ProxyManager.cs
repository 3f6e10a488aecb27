/*
 * Holds the local publishers and owns at most one remote proxy session at a time. AddRemoteProxy
 * tears down any existing session before building one for the given host. The new session connects
 * its panel, LED and hub proxies to the Panel, Leds and Hub publishers.
 */
namespace Weltezo.UsbExpert.Proxies
{
    #region Using Directives

    using System;

    using Weltezo.UsbExpert.Publishers;

    #endregion

    internal class ProxyManager : IDisposable
    {
        #region Fields

        private ProxySession proxySession;

        #endregion Fields

        #region Properties

        public AcwPanelPublisher Panel
        {
            get;
            set;
        }

        public AcwLedPublisher Leds
        {
            get;
            set;
        }

        public AcwHubPublisher Hub
        {
            get;
            set;
        }

        public AcwMidiPublisher Midi
        {
            get;
            set;
        }

        public AcwDmxPublisher Dmx
        {
            get;
            set;
        }

        public AcwBootPublisher Boot
        {
            get;
            set;
        }

        public AcwUpsPublisher Ups
        {
            get;
            set;
        }

        public AcwEdidPublisher Edid
        {
            get;
            set;
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Panel, Leds and Hub must be assigned before this call, because the new session passes
        /// them to its proxies. The field is set only after Connect returns, so if connecting
        /// throws, no session is kept and the previous one is already gone.
        /// </summary>
        internal void AddRemoteProxy(string remoteHostAddress)
        {
            this.DisconnectCurrentSession();

            ProxySession session = new ProxySession(remoteHostAddress);
            session.Connect(this);

            this.proxySession = session;
        }

        internal void DisconnectCurrentSession()
        {
            // Clearing the field after disposal makes repeated calls, including the one from
            // Dispose, do nothing.
            if (this.proxySession != null)
            {
                this.proxySession.Dispose();
                this.proxySession = null;
            }
        }

        public void Dispose()
        {
            this.DisconnectCurrentSession();
        }

        #endregion Methods
    }
}
