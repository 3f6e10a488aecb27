/*
 * Holds the panel, LED and screen contracts. Each publisher interface repeats every method of its
 * callback contract as a two-way request. Keys, faders, wheels, rollers and LEDs travel as lists,
 * so one message can carry many values. Because the callbacks go on the wire under their own name
 * plus Event, a request and a callback with the same method name do not collide. MoveFader and
 * Strobe are the requests that have no callback of their own.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace Weltezo.Branolia.UsbExpert.Contracts
{
    /// <summary>
    /// Keys, faders, wheels and rollers of the panels, as the panel publisher tells its
    /// subscribers.
    /// </summary>
    [ServiceContract]
    public interface IPanelsEvents
    {
        [OperationContract(IsOneWay = true, Name = "KeyPressEvent")]
        void KeyPress(List<KeyValue> values);

        [OperationContract(IsOneWay = true, Name = "FaderMovedEvent")]
        void FaderMoved(List<FaderValue> values);

        [OperationContract(IsOneWay = true, Name = "WheelMovedEvent")]
        void WheelMoved(List<WheelValue> values);

        [OperationContract(IsOneWay = true, Name = "WheelVelocityEvent")]
        void WheelVelocity(List<WheelVelocityValue> values);

        [OperationContract(IsOneWay = true, Name = "RollerMovedEvent")]
        void RollerMoved(List<RollerValue> values);

        /// <summary>
        /// Carries fader levels in the same type as FaderMoved, so a handler can tell the two apart
        /// only by which event fired.
        /// </summary>
        [OperationContract(IsOneWay = true, Name = "MovingFaderEvent")]
        void MovingFader(List<FaderValue> faderLevels);
    }

    /// <summary>
    /// The panel service: motor faders are moved through it, and key/fader/wheel/roller events
    /// are published through it.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IPanelsEvents))]
    public interface IPanelPublisher : IAcwSubscription
    {
        /// <summary>
        /// The request for motor faders; it takes the same List&lt;FaderValue&gt; that the
        /// FaderMoved and MovingFader callbacks deliver.
        /// </summary>
        [OperationContract]
        void MoveFader(List<FaderValue> faderLevels);

        /// <summary>
        /// Each request from here on has a callback of the same method name in IPanelsEvents. As
        /// two-way calls, they make the caller wait for the service's reply.
        /// </summary>
        [OperationContract]
        void KeyPress(List<KeyValue> values);

        [OperationContract]
        void FaderMoved(List<FaderValue> values);

        [OperationContract]
        void WheelMoved(List<WheelValue> values);

        [OperationContract]
        void WheelVelocity(List<WheelVelocityValue> values);

        [OperationContract]
        void RollerMoved(List<RollerValue> values);

        [OperationContract]
        void MovingFader(List<FaderValue> values);
    }

    /// <summary>
    /// LED levels, on/off states and colours, as the LED publisher tells its subscribers.
    /// </summary>
    [ServiceContract]
    public interface ILeds
    {
        /// <summary>
        /// LedLevel and LedOnOff share the LedValue type, so only the callback that delivers a
        /// value says whether it holds a level or an on/off state.
        /// </summary>
        [OperationContract(IsOneWay = true, Name = "LedLevelEvent")]
        void LedLevel(List<LedValue> values);

        [OperationContract(IsOneWay = true, Name = "LedOnOffEvent")]
        void LedOnOff(List<LedValue> values);

        [OperationContract(IsOneWay = true, Name = "LedColourEvent")]
        void LedColour(List<LedColour> values);
    }

    /// <summary>
    /// The LED service: sets the panels' LEDs.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(ILeds))]
    public interface ILedPublisher : IAcwSubscription
    {
        [OperationContract]
        void LedLevel(List<LedValue> values);

        [OperationContract]
        void LedOnOff(List<LedValue> values);

        [OperationContract]
        void LedColour(List<LedColour> values);
    }

    /// <summary>
    /// Screen requests and properties, as the screen publisher tells its subscribers.
    /// </summary>
    [ServiceContract]
    public interface IScreens
    {
        /// <summary>
        /// RequestProperties passes only the panel's identity, while NewProperties carries a list
        /// of ScreenProperties. Both exist as callbacks here and as requests in IScreenPublisher.
        /// </summary>
        [OperationContract(IsOneWay = true, Name = "RequestPropertiesEvent")]
        void RequestProperties(UsbPanelItem panelId);

        [OperationContract(IsOneWay = true, Name = "NewPropertiesEvent")]
        void NewProperties(List<ScreenProperties> properties);

        [OperationContract(IsOneWay = true, Name = "DrawScreenEvent")]
        void DrawScreen(ScreenImage image);

        /// <summary>
        /// LampIntensity, Contrast and Brightness all carry a PanelItemLevel, so their values are
        /// told apart only by which callback delivers them.
        /// </summary>
        [OperationContract(IsOneWay = true, Name = "LampIntensityEvent")]
        void LampIntensity(PanelItemLevel level);

        [OperationContract(IsOneWay = true, Name = "ContrastEvent")]
        void Contrast(PanelItemLevel level);

        [OperationContract(IsOneWay = true, Name = "BrightnessEvent")]
        void Brightness(PanelItemLevel level);

        [OperationContract(IsOneWay = true, Name = "LayerVisibilityEvent")]
        void LayerVisibility(PanelItemValue visibility);
    }

    /// <summary>
    /// The screen service: draws and sets up the panels' screens.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IScreens))]
    public interface IScreenPublisher : IAcwSubscription
    {
        [OperationContract]
        void DrawScreen(ScreenImage image);

        [OperationContract]
        void LayerVisibility(PanelItemValue visibility);

        [OperationContract]
        void Brightness(PanelItemLevel level);

        [OperationContract]
        void Contrast(PanelItemLevel level);

        /// <summary>
        /// Takes a ScreenStrobe, and is the one screen request that has no matching callback in
        /// IScreens.
        /// </summary>
        [OperationContract]
        void Strobe(ScreenStrobe level);

        [OperationContract]
        void LampIntensity(PanelItemLevel level);

        [OperationContract]
        void RequestProperties(UsbPanelItem panelId);

        [OperationContract]
        void NewProperties(List<ScreenProperties> properties);
    }
}
