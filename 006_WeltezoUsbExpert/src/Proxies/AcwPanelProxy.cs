/*
 * Forwards key, fader, wheel, roller and moving-fader events from a local panel publisher to a
 * remote panel service. Connect opens the channel with the panel endpoint suffix and then
 * registers this object on the publisher. The publisher's notifications then arrive through the
 * explicit IPanelsEvents methods, which pass them to the channel.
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

    internal class AcwPanelProxy : AcwProxy<IPanelPublisher>
                                       , IPanelsEvents
    {
        #region Constructors

        public AcwPanelProxy()
        {
        }

        #endregion

        #region Public Methods

        public void Connect(string hostname,
                          AcwPanelPublisher publisher)
        {
            // The channel is opened before subscribing. Events the publisher raised before
            // AddSubscriber are never seen by this proxy.
            this.Connect(hostname,
                        Constants.ContractPanelEndpointSuffix);

            // Add ourselves as a subscriber so we get notification of key/fader changes
            publisher.AddSubscriber(this);
        }

        #endregion

        #region Protected Methods

        protected override void Subscribe()
        {
            this.OpenChannel.UnSubscribe();
        }

        #endregion

        #region Explicit IPanelsEvents Implementation

        /// <summary>
        /// These handlers are implemented explicitly, so they are reachable only through an
        /// IPanelsEvents reference, such as the one handed to the publisher. Each passes its list
        /// through unchanged, and while ConnectedChannel is null the values are dropped, not
        /// buffered.
        /// </summary>
        void IPanelsEvents.KeyPress(List<KeyValue> values)
        {
            if (this.ConnectedChannel != null)
            {
                this.ConnectedChannel.KeyPress(values);
            }
        }

        void IPanelsEvents.FaderMoved(List<FaderValue> values)
        {
            if (this.ConnectedChannel != null)
            {
                this.ConnectedChannel.FaderMoved(values);
            }
        }

        void IPanelsEvents.WheelMoved(List<WheelValue> values)
        {
            if (this.ConnectedChannel != null)
            {
                this.ConnectedChannel.WheelMoved(values);
            }
        }

        void IPanelsEvents.WheelVelocity(List<WheelVelocityValue> values)
        {
            if (this.ConnectedChannel != null)
            {
                this.ConnectedChannel.WheelVelocity(values);
            }
        }

        void IPanelsEvents.RollerMoved(List<RollerValue> values)
        {
            if (this.ConnectedChannel != null)
            {
                this.ConnectedChannel.RollerMoved(values);
            }
        }

        /// <summary>
        /// Moving-fader levels use the same FaderValue list type as FaderMoved but go to the
        /// channel's separate MovingFader call.
        /// </summary>
        void IPanelsEvents.MovingFader(List<FaderValue> faderLevels)
        {
            if (this.ConnectedChannel != null)
            {
                this.ConnectedChannel.MovingFader(faderLevels);
            }
        }

        #endregion
    }
}
