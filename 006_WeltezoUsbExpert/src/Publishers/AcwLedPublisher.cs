/*
 * Relays LED updates to the subscribers of every open session. Each session gets its own instance,
 * and its constructor attaches three handlers to static events that all instances share. A
 * LedLevel, LedOnOff or LedColour call on any instance raises the matching static event. Each
 * attached handler then passes the same list to Publish for its own instance's subscribers.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Weltezo.Branolia.UsbExpert;
using Weltezo.Branolia.UsbExpert.Contracts;

namespace Weltezo.UsbExpert.Publishers
{
    /// <summary>
    /// PerSession gives each client session its own instance and subscriber list. Multiple lets
    /// that session's calls run concurrently, so the base class guards the list with locks.
    /// </summary>
    [ServiceBehavior
    (
        InstanceContextMode = InstanceContextMode.PerSession, 
        ConcurrencyMode = ConcurrencyMode.Multiple, 
        UseSynchronizationContext = false
    )]
    public class AcwLedPublisher : AcwPublisher<ILeds>, ILedPublisher, IDisposable
    {
        #region Events

        public static event PanelItemsEventHandler<LedValue> OnLedLevel;
        /// <summary>
        /// With no instance alive the event is null and the values are dropped. Otherwise each
        /// instance's handler runs in turn on this thread.
        /// </summary>
        public void LedLevel(List<LedValue> values)
        {
            if (OnLedLevel != null)
            {
                OnLedLevel.Invoke(values);
            }
        }

        public static event PanelItemsEventHandler<LedValue> OnLedOnOff;
        public void LedOnOff(List<LedValue> values)
        {
            if (OnLedOnOff != null)
            {
                OnLedOnOff.Invoke(values);
            }
        }

        public static event PanelItemsEventHandler<LedColour> OnLedColour;
        public void LedColour(List<LedColour> values)
        {
            if (OnLedColour != null)
            {
                OnLedColour.Invoke(values);
            }
        }

        #endregion

        public AcwLedPublisher()
        {
            OnLedLevel += new PanelItemsEventHandler<LedValue>(AcwLedPublisher_OnLedLevel);
            OnLedOnOff += new PanelItemsEventHandler<LedValue>(AcwLedPublisher_OnLedOnOff);
            OnLedColour += new PanelItemsEventHandler<LedColour>(AcwLedPublisher_OnLedColour);
        }

        /// <summary>
        /// Removes this instance's handlers from the static events when the session ends
        /// </summary>
        public void Dispose()
        {
            // A new delegate for the same method and instance equals the one added in the
            // constructor, so only this instance's handlers are detached.
            OnLedLevel -= new PanelItemsEventHandler<LedValue>(AcwLedPublisher_OnLedLevel);
            OnLedOnOff -= new PanelItemsEventHandler<LedValue>(AcwLedPublisher_OnLedOnOff);
            OnLedColour -= new PanelItemsEventHandler<LedColour>(AcwLedPublisher_OnLedColour);
        }

        void AcwLedPublisher_OnLedOnOff(List<LedValue> values)
        {
            Publish(delegate(ILeds subscriber)
            {
                subscriber.LedOnOff(values);
            });
        }

        void AcwLedPublisher_OnLedLevel(List<LedValue> values)
        {
            Publish(delegate(ILeds subscriber)
            {
                subscriber.LedLevel(values);
            });
        }

        void AcwLedPublisher_OnLedColour(List<LedColour> values)
        {
            Publish(delegate(ILeds subscriber)
            {
                subscriber.LedColour(values);
            });
        }
    }
}
