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
        [OperationContract(IsOneWay = true)]
        void KeyPress(List<KeyValue> values);

        [OperationContract(IsOneWay = true)]
        void FaderMoved(List<FaderValue> values);

        [OperationContract(IsOneWay = true)]
        void WheelMoved(List<WheelValue> values);

        [OperationContract(IsOneWay = true)]
        void WheelVelocity(List<WheelVelocityValue> values);

        [OperationContract(IsOneWay = true)]
        void RollerMoved(List<RollerValue> values);

        [OperationContract(IsOneWay = true)]
        void MovingFader(List<FaderValue> faderLevels);
    }

    /// <summary>
    /// The panel service: motor faders are moved through it, and key/fader/wheel/roller events
    /// are published through it.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IPanelsEvents))]
    public interface IPanelPublisher : IAcwSubscription
    {
        [OperationContract]
        void MoveFader(List<FaderValue> faderLevels);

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
        [OperationContract(IsOneWay = true)]
        void LedLevel(List<LedValue> values);

        [OperationContract(IsOneWay = true)]
        void LedOnOff(List<LedValue> values);

        [OperationContract(IsOneWay = true)]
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
        [OperationContract(IsOneWay = true)]
        void RequestProperties(UsbPanelItem panelId);

        [OperationContract(IsOneWay = true)]
        void NewProperties(List<ScreenProperties> properties);

        [OperationContract(IsOneWay = true)]
        void DrawScreen(ScreenImage image);

        [OperationContract(IsOneWay = true)]
        void LampIntensity(PanelItemLevel level);

        [OperationContract(IsOneWay = true)]
        void Contrast(PanelItemLevel level);

        [OperationContract(IsOneWay = true)]
        void Brightness(PanelItemLevel level);

        [OperationContract(IsOneWay = true)]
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
