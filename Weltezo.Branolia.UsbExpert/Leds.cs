/*
 * Sends lists of LED levels, on/off states and colours to the service's LED publisher through
 * ConnectedChannel, after the constructor hands the LED endpoint suffix to Initialise. ILeds is
 * implemented by separate explicit members, so a call made through an ILeds reference reaches
 * those members, not the public methods.
 */
using System.Collections.Generic;
using Weltezo.Branolia.UsbExpert.Contracts;

namespace Weltezo.Branolia.UsbExpert
{
    /// <summary>
    /// Client of the service's LED publisher (AcwLeds).
    /// </summary>
    public class Leds : AcwSubscriberBase<ILedPublisher>, ILeds
    {
        public Leds()
        {
            Initialise(Constants.ContractLedsEndpointSuffix);
        }

        public void LedLevel(List<LedValue> values)
        {
            ConnectedChannel.LedLevel(values);
        }

        public void LedOnOff(List<LedValue> values)
        {
            ConnectedChannel.LedOnOff(values);
        }

        public void LedColour(List<LedColour> values)
        {
            ConnectedChannel.LedColour(values);
        }

        #region ILeds

        void ILeds.LedLevel(List<LedValue> values)
        {
        }

        void ILeds.LedOnOff(List<LedValue> values)
        {
        }

        void ILeds.LedColour(List<LedColour> values)
        {
        }

        #endregion
    }
}
