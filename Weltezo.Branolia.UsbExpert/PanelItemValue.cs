using System.Runtime.Serialization;

namespace Weltezo.Branolia.UsbExpert
{
    /// <summary>
    /// An item with a whole-number value.
    /// </summary>
    [DataContract]
    public class PanelItemValue : UsbPanelItem
    {
        public PanelItemValue()
        {
        }

        public PanelItemValue(int panelId, int itemId, int value)
            : base(panelId, itemId)
        {
            Value = value;
        }

        [DataMember]
        public int Value { get; set; }
    }

    /// <summary>
    /// An item with a level from 0 to 1.
    /// </summary>
    [DataContract]
    public class PanelItemLevel : UsbPanelItem
    {
        public PanelItemLevel()
        {
        }

        public PanelItemLevel(int panelId, int itemId, float level)
            : base(panelId, itemId)
        {
            Level = level;
        }

        [DataMember]
        public float Level { get; set; }
    }
}
