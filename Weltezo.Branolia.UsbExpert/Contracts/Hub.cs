/*
 * Holds the hub contracts. IHubEvents carries notices of panels arriving, leaving, refreshing,
 * changing status or information, and of control responses, as one-way callbacks. IHubPublisher
 * accepts the same six notices as two-way requests, plus calls for virtual panels and for relaying
 * to a remote service. IHub extends IHubPublisher with queries and commands on attached panels, so
 * an IHub client can call every IHubPublisher operation too. Both publisher interfaces name
 * IHubEvents as their callback contract.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace Weltezo.Branolia.UsbExpert.Contracts
{
    /// <summary>
    /// Panels arriving, leaving and changing, as the hub tells its subscribers.
    /// </summary>
    [ServiceContract]
    public interface IHubEvents
    {
        [OperationContract(IsOneWay = true, Name = "PanelConnectedEvent")]
        void PanelConnected(PanelInformation panel);

        [OperationContract(IsOneWay = true, Name = "PanelDisconnectedEvent")]
        void PanelDisconnected(PanelInformation panel);

        [OperationContract(IsOneWay = true, Name = "PanelRefreshEvent")]
        void PanelRefresh(UsbPanelItem panel);

        [OperationContract(IsOneWay = true, Name = "PanelStatusEvent")]
        void PanelStatus(PanelStatus status);

        [OperationContract(IsOneWay = true, Name = "InformationChangedEvent")]
        void InformationChanged(PanelInformation panel);

        [OperationContract(IsOneWay = true, Name = "ControlResponseEvent")]
        void ControlResponse(PanelItemValue status);
    }

    /// <summary>
    /// What a publisher of hub events calls: the events themselves, the virtual panels a remote
    /// service relays, and the relay to a remote service.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IHubEvents))]
    public interface IHubPublisher : IAcwSubscription
    {
        /// <summary>
        /// Here PanelConnected is a request, not a callback. It is two-way, so the caller waits for
        /// the reply, and it goes on the wire under its own name.
        /// </summary>
        [OperationContract]
        void PanelConnected(PanelInformation panel);

        [OperationContract]
        void PanelDisconnected(PanelInformation panel);

        [OperationContract]
        void PanelRefresh(UsbPanelItem panel);

        [OperationContract]
        void PanelStatus(PanelStatus status);

        [OperationContract]
        void InformationChanged(PanelInformation panel);

        [OperationContract]
        void ControlResponse(PanelItemValue panel);

        /// <summary>
        /// A virtual panel is added with a full PanelInformation but removed by deviceId alone.
        /// </summary>
        [OperationContract]
        void AddVirtualPanel(PanelInformation panel);

        [OperationContract]
        void SetVirtualPanelStatus(PanelStatus status);

        [OperationContract]
        void RemoveVirtualPanel(int deviceId);

        [OperationContract]
        void VirtualPanelInformationChanged(PanelInformation panel);

        [OperationContract]
        void VirtualPanelRefresh(UsbPanelItem panel);

        /// <summary>
        /// Returns void, so whether the relay connected can only show up as a fault thrown to the
        /// caller.
        /// </summary>
        [OperationContract]
        void ConnectRemoteProxy(string remoteHostAddress);

        [OperationContract]
        void DisconnectRemoteProxy();
    }

    /// <summary>
    /// The hub service: the panels attached and what can be done to them.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IHubEvents))]
    public interface IHub : IHubPublisher
    {
        [OperationContract]
        PanelInformation GetPanel(int panelId);

        [OperationContract]
        List<PanelInformation> GetPanels();

        [OperationContract]
        List<PanelInformation> GetPanelsByRole(PanelRoles role);

        [OperationContract]
        void RefreshPanel(UsbPanelItem panel);

        [OperationContract]
        void ResetPanel(int panelId);

        [OperationContract]
        void SuspendPanel(int deviceId);

        [OperationContract]
        void BootMode(int panelId, bool enableBoot);

        [OperationContract]
        void EnterBootMode(int deviceId);

        [OperationContract]
        void ExitBootMode(int deviceId);

        [OperationContract]
        void SendEcho(int panelId, int command, byte[] data);

        /// <summary>
        /// Unlike SendEcho, SendRaw has a byte[] reply, so the caller blocks until the service
        /// answers. recieveTimeout is passed through as given, and the contract declares no unit
        /// for it.
        /// </summary>
        [OperationContract]
        byte[] SendRaw(int panelId, byte[] data, int recieveTimeout);

        [OperationContract]
        void SetSerialNumber(int panelId, int serialNumber);

        [OperationContract]
        void SetIPAddress(int panelId, int itemId, byte[] ipAddress, byte[] subnetMask, byte[] gatewayAddress);

        [OperationContract]
        void ControlCommand(int panelId, ControlCommands command, byte data);

        /// <summary>
        /// As with DmxPorts, the OperationContract on the getter makes each read of WindriverStatus
        /// a call to the service.
        /// </summary>
        string WindriverStatus { [OperationContract] get; }
    }
}
