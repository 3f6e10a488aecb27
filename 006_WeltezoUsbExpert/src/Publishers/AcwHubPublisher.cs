/*
 * Exposes panel operations to WCF clients, one instance per session, and relays panel events back
 * to each session's callback subscribers. Query and command methods forward to a PanelManager held
 * in a static field, so it is shared by every session. The events are static as well: each
 * instance attaches its handlers when built and removes them in Dispose. Calling PanelConnected,
 * PanelRefresh or another raiser on any instance fires the static event, and every live instance
 * then passes the value to Publish for its own subscribers. An instance must first be built with
 * the PanelManager constructor, or calls that use panelManager have no manager to reach.
 */
using System;
namespace Weltezo.UsbExpert.Publishers
{
    using Weltezo.Branolia.UsbExpert;
    using Weltezo.Branolia.UsbExpert.Contracts;
    using System.Collections.Generic;
    using System.ServiceModel;

    /// <summary>
    /// PerSession gives each client session its own instance, Multiple lets calls on that instance
    /// run at the same time, and turning off the synchronization context keeps calls from being
    /// marshalled onto a UI thread.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class AcwHubPublisher : AcwPublisher<IHubEvents>, IHub, IDisposable
    {
        /// <summary>
        /// Static, so one manager serves all sessions; each use of the PanelManager constructor
        /// replaces it for every instance.
        /// </summary>
        private static PanelManager panelManager;
        /// <summary>
        /// Shared by all instances and empty until a value is set through WindriverStatus.
        /// </summary>
        private static string windriverStatus = string.Empty;

        public AcwHubPublisher()
        {
            // Attach handlers to our higher class and call them to tell the WCF layer about events
            OnPanelConnected += this.AcwHubPublisher_OnPanelConnected;
            OnPanelDisconnected += this.AcwHubPublisher_OnPanelDisconnected;
            OnPanelRefresh += this.AcwHubPublisher_OnPanelRefresh;
            OnPanelStatus += this.AcwHubPublisher_OnPanelStatus;
            OnInformationChanged += this.AcwHubPublisher_OnInformationChanged;
            OnControlResponse += this.AcwHubPublisher_OnControlResponse;
        }

        /// <summary>
        /// Removes this instance's handlers from the static events when the session ends
        /// </summary>
        public void Dispose()
        {
            // Must detach exactly the handlers the constructor attached; a handler left on a
            // static event keeps this instance reachable and still publishing after its session
            // ends.
            OnPanelConnected -= this.AcwHubPublisher_OnPanelConnected;
            OnPanelDisconnected -= this.AcwHubPublisher_OnPanelDisconnected;
            OnPanelRefresh -= this.AcwHubPublisher_OnPanelRefresh;
            OnPanelStatus -= this.AcwHubPublisher_OnPanelStatus;
            OnInformationChanged -= this.AcwHubPublisher_OnInformationChanged;
            OnControlResponse -= this.AcwHubPublisher_OnControlResponse;
        }

        public AcwHubPublisher(PanelManager panelManager)
            : this()
        {
            // Instances made later with the parameterless constructor read this same static field,
            // so they use the manager stored here.
            AcwHubPublisher.panelManager = panelManager;

        }

        void AcwHubPublisher_OnPanelConnected(PanelInformation value)
        {
            // Each handler turns the event value into a call on the IHubEvents callback and hands
            // it to Publish for this session's subscribers.
            Publish(subscriber => subscriber.PanelConnected(value));
        }

        void AcwHubPublisher_OnPanelDisconnected(PanelInformation value)
        {
            Publish(subscriber => subscriber.PanelDisconnected(value));
        }

        void AcwHubPublisher_OnPanelRefresh(UsbPanelItem value)
        {
            Publish(subscriber => subscriber.PanelRefresh(value));
        }

        void AcwHubPublisher_OnPanelStatus(PanelStatus value)
        {
            Publish(subscriber => subscriber.PanelStatus(value));
        }

        void AcwHubPublisher_OnInformationChanged(PanelInformation value)
        {
            Publish(subscriber => subscriber.InformationChanged(value));
        }

        void AcwHubPublisher_OnControlResponse(PanelItemValue value)
        {
            Publish(subscriber => subscriber.ControlResponse(value));
        }

        public PanelInformation GetPanel(int panelId)
        {
            PanelInformation panel = panelManager.GetPanelInformation(panelId);

            // A null result from the real panels means no such panel, so the lookup falls back to
            // virtual panels; if both miss, null is returned.
            if (panel == null)
            {
                return panelManager.GetVirtualPanelInformation(panelId);
            }

            return panel;
        }

        public List<PanelInformation> GetPanels()
        {
            List<PanelInformation> panels = panelManager.GetPanels();
            // Virtual panels are appended, so the result lists real panels first and then virtual
            // ones.
            panels.AddRange(panelManager.GetVirtualPanels());
            
            return panels;
        }

        public List<PanelInformation> GetPanelsByRole(PanelRoles role)
        {
            // Unlike GetPanels, no virtual panels are added here.
            return panelManager.GetPanelsByRole(role);
        }

        public void RefreshPanel(UsbPanelItem panel)
        {
            // Raises the static event directly instead of going through panelManager, so the
            // refresh reaches the subscribers of every session.
            PanelRefresh(panel);    
        }

        public void ResetPanel(int panelId)
        {
            panelManager.ResetPanel(panelId);
        }

        public void SuspendPanel(int deviceId)
        {
            panelManager.SuspendPanel(deviceId);
        }

        public void BootMode(int panelId, bool enableBoot)
        {
            panelManager.PanelBootMode(panelId, enableBoot);
            
        }

        public void EnterBootMode(int deviceId)
        {
            panelManager.EnterBootMode(deviceId);
        }

        public void ExitBootMode(int deviceId)
        {
            panelManager.ExitBootMode(deviceId);
        }

        public void SendEcho(int panelId, int command, byte[] data)
        {
            panelManager.SendEcho(panelId, command, data);
        }

        public byte[] SendRaw(int panelId, byte[] data, int recieveTimeout)
        {
            // The reply bytes and the timeout pass through unchanged.
            return panelManager.SendRaw(panelId, data, recieveTimeout);
        }

        public void SetSerialNumber(int panelId, int serialNumber)
        {
            panelManager.SetSerialNumber(panelId, serialNumber);
        }

        public void SetIPAddress(int panelId, int itemId, byte[] ipAddress, byte[] subnetMask, byte[] gatewayAddress)
        {
            panelManager.SetIPAddress(panelId, itemId, ipAddress, subnetMask, gatewayAddress);
        }

        public void ControlCommand(int panelId, ControlCommands command, byte data)
        {
            panelManager.ControlCommand(panelId, command, data);
        }
        #region Virtual Panels

        public void AddVirtualPanel(PanelInformation panel)
        {
            panelManager.AddVirtualPanel(panel);
        }

        public void SetVirtualPanelStatus(PanelStatus status)
        {
            panelManager.SetVirtualPanelStatus(status);
        }

        public void RemoveVirtualPanel(int deviceId)
        {
            panelManager.RemoveVirtualPanel( deviceId );
        }

        public void VirtualPanelInformationChanged(PanelInformation panel)
        {
            panelManager.SetVirtualPanelInformation(panel);
        }

        public void VirtualPanelRefresh(UsbPanelItem panel)
        {
            panelManager.VirtualPanelRefresh(panel);
        }

        #endregion


        /// <summary>
        /// An instance property over a static field, so a value set in one session is what every
        /// other session reads.
        /// </summary>
        public string WindriverStatus
        {
            get { return windriverStatus; }
            set { windriverStatus = value; }
        }

        #region IHubPublisher implementation

        /// <summary>
        /// Static events are raised from any instance and reach the handlers of all instances;
        /// OnPanelRefresh alone is public, so code outside the class can also subscribe to it.
        /// </summary>
        protected static event PanelItemEventHandler<PanelInformation> OnPanelConnected;
        public void PanelConnected(PanelInformation panel)
        {
            // Copying the delegate first means that if Dispose in another session removes the last
            // handler between the null check and the call, the call still goes to a non-null
            // delegate.
            var handler = OnPanelConnected;
            if (handler != null)
            {
                handler(panel);
            }
        }

        protected static event PanelItemEventHandler<PanelInformation> OnPanelDisconnected;
        public void PanelDisconnected(PanelInformation panel)
        {
            var handler = OnPanelDisconnected;
            if (handler != null)
            {
                handler(panel);
            }
        }

        public static event PanelItemEventHandler<UsbPanelItem> OnPanelRefresh;
        public void PanelRefresh(UsbPanelItem panel)
        {
            var handler = OnPanelRefresh;
            if (handler != null)
            {
                handler(panel);
            }
        }

        protected static event PanelItemEventHandler<PanelStatus> OnPanelStatus;
        public void PanelStatus(PanelStatus status)
        {
            var handler = OnPanelStatus;
            if (handler != null)
            {
                handler(status);
            }
        }

        protected static event PanelItemEventHandler<PanelInformation> OnInformationChanged;
        public void InformationChanged(PanelInformation panel)
        {
            var handler = OnInformationChanged;
            if (handler != null)
            {
                handler(panel);
            }
        }

        protected static event PanelItemEventHandler<PanelItemValue> OnControlResponse;
        public void ControlResponse(PanelItemValue panel)
        {
            var handler = OnControlResponse;
            if (handler != null)
            {
                handler(panel);
            }
        }

        public void ConnectRemoteProxy(string remoteHostAddress)
        {
            // Remote proxy connections are handled by the manager's ProxyManager, shared like the
            // manager itself.
            panelManager.ProxyManager.AddRemoteProxy(remoteHostAddress);
        }

        public void DisconnectRemoteProxy()
        {
            panelManager.ProxyManager.DisconnectCurrentSession();
        }

        #endregion
    }
}
