/*
 * Sends screen images, layer visibility, brightness, contrast, lamp intensity, strobe and property
 * requests to the service's screen publisher over ConnectedChannel. It turns the publisher's
 * NewProperties callback into the OnNewProperties event. Of the IScreens callbacks, NewProperties
 * is the only one with a body; the others do nothing, so they raise no event here.
 */
using System.Collections.Generic;
using Weltezo.Branolia.UsbExpert.Contracts;

namespace Weltezo.Branolia.UsbExpert
{
    /// <summary>
    /// Client of the service's screen publisher (AcwScreen).
    /// </summary>
    public class Screens : AcwSubscriberBase<IScreenPublisher>, IScreens
    {
        public Screens()
        {
            Initialise(Constants.ContractScreenEndpointSuffix);
        }

        public event PanelItemsEventHandler<ScreenProperties> OnNewProperties;

        public void DrawScreen(ScreenImage image)
        {
            ConnectedChannel.DrawScreen(image);
        }

        public void LayerVisibility(PanelItemValue visibility)
        {
            ConnectedChannel.LayerVisibility(visibility);
        }

        public void Brightness(PanelItemLevel level)
        {
            ConnectedChannel.Brightness(level);
        }

        public void Contrast(PanelItemLevel level)
        {
            ConnectedChannel.Contrast(level);
        }

        /// <summary>
        /// The publisher's Strobe.
        /// </summary>
        public void Backlight(ScreenStrobe strobe)
        {
            // Besides the change of name, the strobe is passed on unchanged; its ItemId is the
            // screen it applies to.
            ConnectedChannel.Strobe(strobe);
        }

        public void LampIntensity(PanelItemLevel level)
        {
            ConnectedChannel.LampIntensity(level);
        }

        public void RequestProperties(UsbPanelItem panelId)
        {
            ConnectedChannel.RequestProperties(panelId);
        }

        #region IScreens

        /// <summary>
        /// Hands the whole list, as received, to the OnNewProperties subscribers through Raise.
        /// </summary>
        void IScreens.NewProperties(List<ScreenProperties> properties)
        {
            Raise(OnNewProperties, properties);
        }

        /// <summary>
        /// These callbacks share names with the public methods that send requests, but they are
        /// explicit interface members, so callers of Screens reach only the sending versions.
        /// </summary>
        void IScreens.RequestProperties(UsbPanelItem panelId)
        {
        }

        void IScreens.DrawScreen(ScreenImage image)
        {
        }

        void IScreens.LampIntensity(PanelItemLevel level)
        {
        }

        void IScreens.Contrast(PanelItemLevel level)
        {
        }

        void IScreens.Brightness(PanelItemLevel level)
        {
        }

        void IScreens.LayerVisibility(PanelItemValue visibility)
        {
        }

        #endregion
    }
}
