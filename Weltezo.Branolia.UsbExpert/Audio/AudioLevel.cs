/*
 * Carries one audio band's level as a serializable panel item, with the band number kept as the
 * item's ItemId.
 */
using System.Runtime.Serialization;

namespace Weltezo.Branolia.UsbExpert.Audio
{
    /// <summary>
    /// Level (0 to 1) of one audio band (ItemId).
    /// </summary>
    [DataContract]
    public class AudioLevel : UsbPanelItem
    {
        public AudioLevel()
        {
        }

        public AudioLevel(int panelId, int band, float level)
            : base(panelId, band)
        {
            // Stored unchecked, so nothing here clamps the level to 0-1.
            Level = level;
        }

        [DataMember]
        public float Level { get; set; }
    }
}
