/*
 * Asks the service's UPS publisher over ConnectedChannel for one panel's battery report and
 * returns it as received; the publisher's BatteryStatusChanged callback does nothing here and
 * raises no event.
 */
using Weltezo.Branolia.UsbExpert.Contracts;

namespace Weltezo.Branolia.UsbExpert.Ups
{
    /// <summary>
    /// Client of the service's UPS publisher (AcwUps).
    /// </summary>
    public class Ups : AcwSubscriberBase<IUpsPublisher>, IUpsEvents
    {
        public Ups()
        {
            Initialise(Constants.ContractUpsEndpointSuffix);
        }

        public UpsBatteryInformation BatteryInformation(UsbPanelItem panelId)
        {
            return ConnectedChannel.BatteryInformation(panelId);
        }

        void IUpsEvents.BatteryStatusChanged(UpsBatteryInformation status)
        {
        }
    }
}
