using System.Collections.Generic;
using Weltezo.Branolia.UsbExpert.Contracts;

namespace Weltezo.Branolia.UsbExpert
{
    /// <summary>
    /// Client of the service's panel publisher (AcwFaderPanel): keys, faders, wheels and rollers.
    /// </summary>
    public class Panels : AcwSubscriberBase<IPanelPublisher>, IPanelsEvents
    {
        public Panels()
        {
            Initialise(Constants.ContractPanelEndpointSuffix);
        }

        public event PanelItemsEventHandler<KeyValue> OnKeyPress;
        public event PanelItemsEventHandler<FaderValue> OnFaderMoved;
        public event PanelItemsEventHandler<WheelValue> OnWheelMoved;
        public event PanelItemsEventHandler<WheelVelocityValue> OnWheelVelocity;
        public event PanelItemsEventHandler<RollerValue> OnRollerMoved;
        public event PanelItemsEventHandler<FaderValue> OnMovingFader;

        /// <summary>
        /// Moves motor faders to the given levels.
        /// </summary>
        public void MoveFader(List<FaderValue> faderLevels)
        {
            ConnectedChannel.MoveFader(faderLevels);
        }

        /// <summary>
        /// Publishes key presses to every subscriber, as if a panel had sent them.
        /// </summary>
        public void KeyPress(List<KeyValue> values)
        {
            ConnectedChannel.KeyPress(values);
        }

        /// <summary>
        /// Publishes fader moves to every subscriber, as if a panel had sent them.
        /// </summary>
        public void FaderMoved(List<FaderValue> values)
        {
            ConnectedChannel.FaderMoved(values);
        }

        #region IPanelsEvents

        void IPanelsEvents.KeyPress(List<KeyValue> values)
        {
            Raise(OnKeyPress, values);
        }

        void IPanelsEvents.FaderMoved(List<FaderValue> values)
        {
            Raise(OnFaderMoved, values);
        }

        void IPanelsEvents.WheelMoved(List<WheelValue> values)
        {
            Raise(OnWheelMoved, values);
        }

        void IPanelsEvents.WheelVelocity(List<WheelVelocityValue> values)
        {
            Raise(OnWheelVelocity, values);
        }

        void IPanelsEvents.RollerMoved(List<RollerValue> values)
        {
            Raise(OnRollerMoved, values);
        }

        void IPanelsEvents.MovingFader(List<FaderValue> faderLevels)
        {
            Raise(OnMovingFader, faderLevels);
        }

        #endregion
    }
}
