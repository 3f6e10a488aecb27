using System.Runtime.Serialization;

namespace Weltezo.Branolia.UsbExpert
{
    /// <summary>
    /// One item of a panel (key, fader, screen, port...): the panel it belongs to, the USB device
    /// it came from and its number on the panel.
    /// </summary>
    [DataContract]
    public class UsbPanelItem
    {
        /// <summary>
        /// How an item was moved; the panels send it in two bits.
        /// </summary>
        public enum Actions
        {
            Normal = 0,
            PushDown = 1,
            TouchDown = 2,
            TouchUp = 3,
        }

        public UsbPanelItem()
        {
        }

        public UsbPanelItem(int panelId)
        {
            PanelId = panelId;
        }

        public UsbPanelItem(int panelId, int itemId)
        {
            PanelId = panelId;
            ItemId = itemId;
        }

        public UsbPanelItem(int panelId, int itemId, int deviceId)
        {
            PanelId = panelId;
            ItemId = itemId;
            DeviceId = deviceId;
        }

        [DataMember]
        public int PanelId { get; set; }

        /// <summary>
        /// The USB device; 0 when the item is addressed by PanelId only.
        /// </summary>
        [DataMember]
        public int DeviceId { get; set; }

        [DataMember]
        public int ItemId { get; set; }

        /// <summary>
        /// Seconds, as the panel that read the item counts them.
        /// </summary>
        [DataMember]
        public double TimeStamp { get; set; }

        public bool HasDeviceId()
        {
            return DeviceId != 0;
        }
    }
}
