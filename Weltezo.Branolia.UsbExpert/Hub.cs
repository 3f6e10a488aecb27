/*
 * Gives a client the service's view of attached panels. The constructor hands the hub endpoint
 * suffix to Initialise, and the public methods query or command panels by passing their arguments
 * to ConnectedChannel. The service's IHubEvents callbacks are passed to Raise with the matching
 * public event. Queries return PanelInformation objects, and status changes arrive as PanelStatus
 * values through OnPanelStatus.
 */
using System.Collections.Generic;
using Weltezo.Branolia.UsbExpert.Contracts;

namespace Weltezo.Branolia.UsbExpert
{
    /// <summary>
    /// Client of the service's hub (AcwHub): the panels and their state.
    /// </summary>
    public class Hub : AcwSubscriberBase<IHub>, IHubEvents
    {
        public Hub()
        {
            Initialise(Constants.ContractHubEndpointSuffix);
        }

        public event PanelItemEventHandler<PanelInformation> OnPanelConnected;
        public event PanelItemEventHandler<PanelInformation> OnPanelDisconnected;
        public event PanelItemEventHandler<PanelStatus> OnPanelStatus;
        public event PanelItemEventHandler<PanelInformation> OnInformationChanged;
        public event PanelItemEventHandler<PanelItemValue> OnControlResponse;

        /// <summary>
        /// The only member that checks ConnectedChannel for null; with no channel it reads null
        /// instead of calling through it.
        /// </summary>
        public string WindriverStatus
        {
            get { return ConnectedChannel == null ? null : ConnectedChannel.WindriverStatus; }
        }

        public PanelInformation GetPanel(int panelId)
        {
            return ConnectedChannel.GetPanel(panelId);
        }

        public List<PanelInformation> GetPanels()
        {
            return ConnectedChannel.GetPanels();
        }

        public void RefreshPanel(UsbPanelItem panel)
        {
            ConnectedChannel.RefreshPanel(panel);
        }

        /// <summary>
        /// Reset, suspend and the Enter/Exit boot calls take a device id, which PanelStatus carries
        /// as both its PanelId and DeviceId. BootMode takes a panel id and a flag instead.
        /// </summary>
        public void ResetPanel(int deviceId)
        {
            ConnectedChannel.ResetPanel(deviceId);
        }

        public void SuspendPanel(int deviceId)
        {
            ConnectedChannel.SuspendPanel(deviceId);
        }

        public void BootMode(int panelId, bool enableBoot)
        {
            ConnectedChannel.BootMode(panelId, enableBoot);
        }

        public void EnterBootMode(int deviceId)
        {
            ConnectedChannel.EnterBootMode(deviceId);
        }

        public void ExitBootMode(int deviceId)
        {
            ConnectedChannel.ExitBootMode(deviceId);
        }

        /// <summary>
        /// command and data are the two bytes of the Control packet described on ControlCommands.
        /// </summary>
        public void ControlCommand(int panelId, ControlCommands command, byte data)
        {
            ConnectedChannel.ControlCommand(panelId, command, data);
        }

        public void ConnectRemoteProxy(string remoteHostAddress)
        {
            ConnectedChannel.ConnectRemoteProxy(remoteHostAddress);
        }

        public void DisconnectRemoteProxy()
        {
            ConnectedChannel.DisconnectRemoteProxy();
        }

        #region IHubEvents

        /// <summary>
        /// Explicit members keep the service callbacks off the public surface. The connection,
        /// status, information and control callbacks are each passed to Raise with one public
        /// event.
        /// </summary>
        void IHubEvents.PanelConnected(PanelInformation panel)
        {
            Raise(OnPanelConnected, panel);
        }

        void IHubEvents.PanelDisconnected(PanelInformation panel)
        {
            Raise(OnPanelDisconnected, panel);
        }

        void IHubEvents.PanelRefresh(UsbPanelItem panel)
        {
        }

        void IHubEvents.PanelStatus(PanelStatus status)
        {
            Raise(OnPanelStatus, status);
        }

        void IHubEvents.InformationChanged(PanelInformation panel)
        {
            Raise(OnInformationChanged, panel);
        }

        void IHubEvents.ControlResponse(PanelItemValue status)
        {
            Raise(OnControlResponse, status);
        }

        #endregion
    }
}
