/*
 * Relays hub events about virtual panels from a local publisher to a remote hub service over the
 * proxy's channel. Connect opens the channel, registers this object as a subscriber on the
 * publisher, and then replays the publisher's current panels through PanelConnected. That replay
 * lets the remote side learn of panels that existed before the subscription. After that, each
 * handler forwards its argument to the connected channel.
 */
namespace Weltezo.UsbExpert.Proxies
{
    #region Using Directives

    using System;
    using System.Diagnostics;
    using System.ServiceModel;

    using Weltezo.Branolia.UsbExpert;
    using Weltezo.Branolia.UsbExpert.Contracts;
    using Weltezo.General.ExceptionHandling;
    using Weltezo.UsbExpert.Publishers;

    #endregion

    internal class AcwHubProxy : AcwProxy<IHubPublisher>
                                        , IHubEvents
    {
        #region Constructors

        public AcwHubProxy()
        {
        }

        #endregion

        #region Public Methods

        public void Connect(string hostname,
                          AcwHubPublisher publisher)
        {
            this.Connect(hostname,
                              Constants.ContractHubEndpointSuffix);

            // Add ourselves as a subscriber so we get notification of new panels
            publisher.AddSubscriber(this);

            // A failure while replaying existing panels is logged, not rethrown, so the connection
            // and subscription made above stay in place. Panels after the failing one are not
            // sent.
            try
            {
                foreach (PanelInformation panel in publisher.GetPanels())
                {
                    this.PanelConnected(panel);
                }
            }
            catch (Exception ex)
            {  
                ExceptionManager.LogException(ex, TraceEventType.Error);
            }
        }

        #endregion

        #region IHubEvents Implementation

        public void PanelConnected(PanelInformation panel)
        {
            // A null channel means no remote connection is open. In that case the event is
            // discarded rather than queued, and the handlers below follow the same rule.
            if (this.ConnectedChannel != null)
            {
                this.ConnectedChannel.AddVirtualPanel(panel);
            }
        }

        public void PanelDisconnected(PanelInformation panel)
        {
            if (this.ConnectedChannel != null)
            {
                this.ConnectedChannel.RemoveVirtualPanel(panel.DeviceId);
            }
        }

        public void PanelRefresh(UsbPanelItem panel)
        {
            if (this.ConnectedChannel != null)
            {
                this.ConnectedChannel.VirtualPanelRefresh(panel);
            }
        }

        public void PanelStatus(PanelStatus status)
        {
            if (this.ConnectedChannel != null)
            {
                this.ConnectedChannel.SetVirtualPanelStatus(status);
            }
        }

        public void InformationChanged(PanelInformation panel)
        {
            if (this.ConnectedChannel != null)
            {
                this.ConnectedChannel.VirtualPanelInformationChanged(panel);
            }
        }

        public void ControlResponse(PanelItemValue status)
        {
        }

        #endregion
    }
}
