using System;
using System.ServiceModel;
using Weltezo.Branolia.UsbExpert;
using Weltezo.Branolia.UsbExpert.Contracts;
using Weltezo.Branolia.UsbExpert.Ups;

namespace Weltezo.UsbExpert.Publishers
{
    /// <summary>
    /// A 'publisher' component which can use WCF to allow software components to interface with
    /// the APC USB Panel.
    /// Timings of data is different with a publisher in that there is no need to match timings between
    /// the sender and receiver. That is, the panel just outputs the data as soon as it has it
    /// without waiting to retrieve or provide data.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class AcwUpsPublisher : AcwPublisher<IUpsEvents>, IUpsPublisher, IUpsEvents, IDisposable
    {
        /// <summary>
        /// A local copy of the PanelManager
        /// </summary>
        private static PanelManager panelManager;

        /// <summary>
        /// Raised when the battery status changes
        /// </summary>
        protected static event PanelItemEventHandler<UpsBatteryInformation> OnBatteryStatusChanged;

        /// <summary>
        /// Default constructor
        /// </summary>
        public AcwUpsPublisher()
        {
            // subscribe to event
            OnBatteryStatusChanged += new PanelItemEventHandler<UpsBatteryInformation>(AcwUpsPublisher_OnBatteryStatusChanged);
        }

        /// <summary>
        /// Constructs a Publisher with a reference to the main panel manager
        /// </summary>
        /// <param name="panelManager"></param>
        public AcwUpsPublisher(PanelManager panelManager)
            : this()
        {
            // The static manager is shared by all sessions, so the most recent constructor call
            // wins. BatteryInformation throws if no manager was ever stored.
            AcwUpsPublisher.panelManager = panelManager;
        }

        /// <summary>
        /// Transmits a battery status update to subscribers
        /// </summary>
        /// <param name="value"></param>
        private void AcwUpsPublisher_OnBatteryStatusChanged(UpsBatteryInformation value)
        {
            // Every live instance holds this handler, so one status change is published to the
            // subscribers of all sessions.
            this.Publish((subscriber) => subscriber.BatteryStatusChanged(value));
        }

        /// <summary>
        /// Removes this instance's handler from the shared event when the session ends
        /// </summary>
        public void Dispose()
        {
            OnBatteryStatusChanged -= new PanelItemEventHandler<UpsBatteryInformation>(AcwUpsPublisher_OnBatteryStatusChanged);
        }

        /// <summary>
        /// Allows a client to retrieve the current battery status from the USB Panel
        /// </summary>
        /// <param name="panelId"></param>
        /// <returns></returns>
        public UpsBatteryInformation BatteryInformation(UsbPanelItem panelId)
        {
            // Only PanelId is read from the item; a null argument throws here.
            return panelManager.GetUpsBatteryInformation(panelId.PanelId);
        }

        /// <summary>
        /// Raises the battery status changed event
        /// </summary>
        /// <param name="status"></param>
        public void BatteryStatusChanged(UpsBatteryInformation status)
        {
            // The null test skips the raise when no instance has subscribed. The event is static,
            // so every session's handler runs.
            if (OnBatteryStatusChanged != null)
            {
                OnBatteryStatusChanged(status);
            }
        }
    }
}
