/*
 * Relays screen updates between the client sessions of a WCF service. A call from any session on
 * one of the IScreenPublisher operations raises a static event. Every live instance has handlers
 * on that event, and each handler passes the value to Publish with a delegate that calls the
 * matching IScreens method. The static events are the only state shared across sessions. The
 * constructor attaches an instance's handlers and Dispose detaches them, so an instance takes part
 * in relays only between those two calls.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Weltezo.Branolia.UsbExpert.Contracts;
using Weltezo.Branolia.UsbExpert;

namespace Weltezo.UsbExpert.Publishers
{
    /// <summary>
    /// PerSession gives each client session its own instance, and so its own set of handlers on the
    /// static events. Multiple lets calls run concurrently. With UseSynchronizationContext false,
    /// calls run on service threads rather than being marshalled to a captured synchronization
    /// context.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession,
        ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class AcwScreenPublisher : AcwPublisher<IScreens>, IScreenPublisher, IDisposable
    {
        public AcwScreenPublisher()
        {
            // With N open sessions, one incoming call runs N handlers. For example, 3
            // sessions means 3 handler runs, each calling Publish once.
            OnRequestProperties += new PanelItemEventHandler<UsbPanelItem>(AcwScreenPublisher_OnRequestProperties);
            OnNewProperties += new PanelItemsEventHandler<ScreenProperties>(AcwScreenPublisher_OnNewProperties);
            OnDrawScreen += new PanelItemEventHandler<ScreenImage>(AcwScreenPublisher_OnDrawScreen);
            OnLayerVisibility += new PanelItemEventHandler<PanelItemValue>(AcwScreenPublisher_OnLayerVisibility);
            OnBrightness += new PanelItemEventHandler<PanelItemLevel>(AcwScreenPublisher_OnBrightness);
            OnContrast += new PanelItemEventHandler<PanelItemLevel>(AcwScreenPublisher_OnContrast);
            OnLampIntensity += new PanelItemEventHandler<PanelItemLevel>(AcwScreenPublisher_OnLampIntensity);
        }

        /// <summary>
        /// Removes this instance's handlers from the static events when the session ends
        /// </summary>
        public void Dispose()
        {
            // Removing a freshly created delegate works because delegate equality compares the
            // target instance and the method. It matches only the delegate this same instance
            // added in its constructor, so handlers from other sessions stay attached.
            OnRequestProperties -= new PanelItemEventHandler<UsbPanelItem>(AcwScreenPublisher_OnRequestProperties);
            OnNewProperties -= new PanelItemsEventHandler<ScreenProperties>(AcwScreenPublisher_OnNewProperties);
            OnDrawScreen -= new PanelItemEventHandler<ScreenImage>(AcwScreenPublisher_OnDrawScreen);
            OnLayerVisibility -= new PanelItemEventHandler<PanelItemValue>(AcwScreenPublisher_OnLayerVisibility);
            OnBrightness -= new PanelItemEventHandler<PanelItemLevel>(AcwScreenPublisher_OnBrightness);
            OnContrast -= new PanelItemEventHandler<PanelItemLevel>(AcwScreenPublisher_OnContrast);
            OnLampIntensity -= new PanelItemEventHandler<PanelItemLevel>(AcwScreenPublisher_OnLampIntensity);
        }

        void AcwScreenPublisher_OnRequestProperties(UsbPanelItem value)
        {
            // The anonymous delegate captures value, so Publish can apply the same call to each
            // subscriber without taking further arguments.
            Publish(delegate(IScreens subscriber) { subscriber.RequestProperties(value); });
        }

        void AcwScreenPublisher_OnNewProperties(List<ScreenProperties> value)
        {
            Publish(delegate(IScreens subscriber) { subscriber.NewProperties(value); });
        }

        void AcwScreenPublisher_OnDrawScreen(ScreenImage value)
        {
            Publish(delegate(IScreens subscriber) { subscriber.DrawScreen(value); });
        }

        void AcwScreenPublisher_OnLampIntensity(PanelItemLevel value)
        {
            Publish(delegate(IScreens subscriber) { subscriber.LampIntensity(value); });
        }

        void AcwScreenPublisher_OnContrast(PanelItemLevel value)
        {
            Publish(delegate(IScreens subscriber) { subscriber.Contrast(value); });
        }

        void AcwScreenPublisher_OnBrightness(PanelItemLevel value)
        {
            Publish(delegate(IScreens subscriber) { subscriber.Brightness(value); });
        }

        void AcwScreenPublisher_OnLayerVisibility(PanelItemValue value)
        {
            Publish(delegate(IScreens subscriber) { subscriber.LayerVisibility(value); });
        }

        #region IScreenPublisher Members

        /// <summary>
        /// Because the event is static, a raise from any session reaches the handlers of every
        /// instance. An instance whose Dispose has run no longer receives it.
        /// </summary>
        public static event PanelItemEventHandler<ScreenImage> OnDrawScreen;
        public void DrawScreen(ScreenImage image)
        {
            // The null test covers the case where no handlers are attached, since invoking the
            // event then would throw NullReferenceException.
            if (OnDrawScreen != null) { OnDrawScreen(image); }
        }

        public static event PanelItemEventHandler<PanelItemValue> OnLayerVisibility;
        public void LayerVisibility(PanelItemValue visibility)
        {
            if (OnLayerVisibility != null) { OnLayerVisibility(visibility); }
        }

        public static event PanelItemEventHandler<PanelItemLevel> OnBrightness;
        public void Brightness(PanelItemLevel level)
        {
            if (OnBrightness != null) { OnBrightness(level); }
        }

        public static event PanelItemEventHandler<PanelItemLevel> OnContrast;
        public void Contrast(PanelItemLevel level)
        {
            if (OnContrast != null) { OnContrast(level); }
        }

        public static event PanelItemEventHandler<ScreenStrobe> OnStrobe;
        public void Strobe(ScreenStrobe level)
        {
            // Raises OnStrobe, which reaches whatever handlers are attached to it at the time of
            // the call.
            if (OnStrobe != null) { OnStrobe(level); }
        }

        public static event PanelItemEventHandler<PanelItemLevel> OnLampIntensity;
        public void LampIntensity(PanelItemLevel level)
        {
            if (OnLampIntensity != null) { OnLampIntensity(level); }
        }

        public static event PanelItemEventHandler<UsbPanelItem> OnRequestProperties;
        public void RequestProperties(UsbPanelItem panelId)
        {
            if (OnRequestProperties != null) { OnRequestProperties(panelId); }
        }

        public static event PanelItemsEventHandler<ScreenProperties> OnNewProperties;
        public void NewProperties(List<ScreenProperties> properties)
        {
            // The same list reference goes to every handler, so the deliveries to all sessions
            // share one List<ScreenProperties> object.
            if (OnNewProperties != null) { OnNewProperties(properties); }
        }
        #endregion
    }
}
