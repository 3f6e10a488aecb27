/*
 * Carries LED level, on/off and colour updates from a remote LED service into a local publisher.
 * Connect keeps the publisher and then opens the channel. The Subscribe override asks the opened
 * channel to subscribe, and each ILeds method passes its list on to the kept publisher unchanged.
 */
namespace Weltezo.UsbExpert.Proxies
{
    #region Using Directives

    using System.Collections.Generic;
    using System.ServiceModel;

    using Weltezo.Branolia.UsbExpert;
    using Weltezo.Branolia.UsbExpert.Contracts;
    using Weltezo.UsbExpert.Publishers;

    #endregion

    internal class AcwLedProxy : AcwProxy<ILedPublisher>
                                       , ILeds
    {
        #region Fields

        private AcwLedPublisher ledPublisher;

        #endregion

        #region Constructors

        public AcwLedProxy()
        {
        }

        #endregion

        #region Public Methods

        public void Connect(string hostname,
                          AcwLedPublisher publisher)
        {
            // The publisher is stored before the channel opens, so an LED call arriving right
            // after connecting already has somewhere to go. The ILeds methods need Connect to have
            // run first, as they do not check for null.
            this.ledPublisher = publisher;

            this.Connect(hostname,
                              Constants.ContractLedsEndpointSuffix);
        }

        #endregion

        #region Protected Methods

        protected override void Subscribe()
        {
            this.OpenChannel.Subscribe();
        }

        #endregion

        #region ILeds Implementation

        public void LedLevel(List<LedValue> values)
        {
            this.ledPublisher.LedLevel(values);
        }

        public void LedOnOff(List<LedValue> values)
        {
            this.ledPublisher.LedOnOff(values);
        }

        public void LedColour(List<LedColour> values)
        {
            this.ledPublisher.LedColour(values);
        }

        #endregion
    }
}
