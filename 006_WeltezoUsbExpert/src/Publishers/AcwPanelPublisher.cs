/*
 * Relays panel input between service sessions. Each per-session instance attaches its handlers to
 * shared static events, so an input report arriving on any session raises the matching static
 * event. Every live instance then forwards the values to its own subscribers through the base
 * Publish. MoveFader first hands fader levels to the shared PanelManager and then fans them out
 * the same way. Instances must be disposed so that they detach from the static events.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Weltezo.UsbExpert.Publishers
{
    using Weltezo.Branolia.UsbExpert;
    using Weltezo.Branolia.UsbExpert.Contracts;

    /// <summary>
    /// ConcurrencyMode.Multiple with UseSynchronizationContext set to false lets WCF call one
    /// session's instance from several threads at once, without marshalling to a synchronization
    /// context.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class AcwPanelPublisher : AcwPublisher<IPanelsEvents>, IPanelPublisher, IDisposable
    {
        public AcwPanelPublisher():
            base()
        {
            // Subscribing once per constructed instance is what lets a call on one session reach
            // the subscribers of every session; each addition here must have a matching removal in
            // Dispose.
            OnKeyPress += AcwPanelPublisher_OnKeyPress;
            OnFaderMoved += AcwPanelPublisher_OnFaderMoved;
            OnWheelMoved += AcwPanelPublisher_OnWheelMoved;
            OnWheelVelocity += AcwPanelPublisher_OnWheelVelocity;
            OnRollerMoved += AcwPanelPublisher_OnRollerMoved;
            OnMoveFader += AcwPanelPublisher_OnMoveFader;
        }

        /// <summary>
        /// Removes this instance's handlers from the static events when the session ends
        /// </summary>
        public void Dispose()
        {
            // Otherwise a closed session's instance stays reachable through the static delegates,
            // and its handlers keep running on every event.
            OnKeyPress -= AcwPanelPublisher_OnKeyPress;
            OnFaderMoved -= AcwPanelPublisher_OnFaderMoved;
            OnWheelMoved -= AcwPanelPublisher_OnWheelMoved;
            OnWheelVelocity -= AcwPanelPublisher_OnWheelVelocity;
            OnRollerMoved -= AcwPanelPublisher_OnRollerMoved;
            OnMoveFader -= AcwPanelPublisher_OnMoveFader;
        }

        /// <summary>
        /// The static field is shared by all instances, so the last instance built with this
        /// constructor decides which PanelManager every session's MoveFader uses; parameterless
        /// construction leaves it unchanged.
        /// </summary>
        public AcwPanelPublisher(PanelManager panelManager) : this()
        {
            AcwPanelPublisher.panelManager = panelManager;
        }

        #region IPanels Members

        public static event PanelItemsEventHandler<FaderValue> OnMoveFader;

        public void MoveFader(List<FaderValue> faderLevels)
        {
            // The panel request is made before notification, so subscribers hear of the move only
            // after PanelManager.MoveFader returns; if it throws, no event is raised.
            AcwPanelPublisher.panelManager.MoveFader(faderLevels);
            if (OnMoveFader != null)
                OnMoveFader(faderLevels);
        }
        #endregion

        void AcwPanelPublisher_OnRollerMoved(List<RollerValue> values)
        {
            // Runs once per live instance for each raised event, so with three open sessions one
            // RollerMoved call is published three times, once per session.
            Publish(subscriber => subscriber.RollerMoved(values));
        }

        void AcwPanelPublisher_OnWheelMoved(List<WheelValue> values)
        {
            Publish(subscriber => subscriber.WheelMoved(values));
        }

        void AcwPanelPublisher_OnWheelVelocity(List<WheelVelocityValue> values)
        {
            Publish(subscriber => subscriber.WheelVelocity(values));
        }

        void AcwPanelPublisher_OnKeyPress(List<KeyValue> values)
        {
            Publish(subscriber => subscriber.KeyPress(values));
        }

        void AcwPanelPublisher_OnFaderMoved(List<FaderValue> values)
        {
            Publish(subscriber => subscriber.FaderMoved(values));
        }

        private void AcwPanelPublisher_OnMoveFader(List<FaderValue> values)
        {
            Publish(subscriber => subscriber.MovingFader(values));
        }

        static PanelManager panelManager;

        public static event PanelItemsEventHandler<KeyValue> OnKeyPress;

        /// <summary>
        /// Raises only when at least one handler is attached; the calling session's own instance is
        /// among the receivers because it subscribed too.
        /// </summary>
        public void KeyPress(List<KeyValue> values)
        {
            if (OnKeyPress != null)
                OnKeyPress(values);
        }

        public static event PanelItemsEventHandler<FaderValue> OnFaderMoved;

        public void FaderMoved(List<FaderValue> values)
        {
            if (OnFaderMoved != null)
                OnFaderMoved(values);
        }

        public static event PanelItemsEventHandler<WheelValue> OnWheelMoved;

        public void WheelMoved(List<WheelValue> values)
        {
            if (OnWheelMoved != null)
                OnWheelMoved(values);
        }

        public static event PanelItemsEventHandler<WheelVelocityValue> OnWheelVelocity;

        public void WheelVelocity(List<WheelVelocityValue> values)
        {
            if (OnWheelVelocity != null)
                OnWheelVelocity( values);
        }


        public static event PanelItemsEventHandler<RollerValue> OnRollerMoved;

        public void RollerMoved(List<RollerValue> values)
        {
            if (OnRollerMoved != null)
                OnRollerMoved(values);
        }

        public void MovingFader(List<FaderValue> values)
        {
        }
    }
}
