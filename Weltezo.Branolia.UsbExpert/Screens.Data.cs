using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization;

namespace Weltezo.Branolia.UsbExpert
{
    /// <summary>
    /// Size and levels of one screen of a panel; Index is the screen's number on the panel.
    /// </summary>
    [DataContract]
    public class ScreenProperties : UsbPanelItem
    {
        public ScreenProperties()
        {
        }

        public ScreenProperties(ScreenProperties value)
            : base(value.PanelId, value.ItemId, value.DeviceId)
        {
            Index = value.Index;
            Roles = value.Roles;
            Width = value.Width;
            Height = value.Height;
            Brightness = value.Brightness;
            Contrast = value.Contrast;
            LampIntensity = value.LampIntensity;
        }

        [DataMember]
        public int Index { get; set; }

        [DataMember]
        public PanelRoles Roles { get; set; }

        [DataMember]
        public int Width { get; set; }

        [DataMember]
        public int Height { get; set; }

        [DataMember]
        public float Brightness { get; set; }

        [DataMember]
        public float Contrast { get; set; }

        [DataMember]
        public float LampIntensity { get; set; }
    }

    /// <summary>
    /// An image for one layer of a panel's screen (ItemId is the screen).
    /// </summary>
    [DataContract]
    public class ScreenImage : UsbPanelItem
    {
        public ScreenImage()
        {
        }

        public ScreenImage(int panelId, int layerIndex, AcwBitmap image)
            : base(panelId)
        {
            LayerIndex = layerIndex;
            Image = image;
        }

        [DataMember]
        public int LayerIndex { get; set; }

        [DataMember]
        public AcwBitmap Image { get; set; }
    }

    /// <summary>
    /// Backlight strobe of a panel's screen (ItemId is the screen).
    /// </summary>
    [DataContract]
    public class ScreenStrobe : UsbPanelItem
    {
        public ScreenStrobe()
        {
        }

        public ScreenStrobe(int panelId, int itemId, StrobeStates strobe)
            : base(panelId, itemId)
        {
            Strobe = strobe;
        }

        [DataMember]
        public StrobeStates Strobe { get; set; }
    }

    /// <summary>
    /// The three backlight strobe patterns. Each panel family names them its own way; the names
    /// in a group are the same pattern (levels 0..1023, period 0xFFFF; levels 0..1023, period
    /// 0x100; levels 0..1, period 0x100).
    /// </summary>
    [DataContract]
    public enum StrobeStates
    {
        [EnumMember] StrobeDisabled = 0,
        [EnumMember] StrobeFlash = 1,
        [EnumMember] StrobePulse = 2,

        FlashLampOn = StrobeDisabled,
        BrightFlicker = StrobeDisabled,
        Off = StrobeDisabled,

        StrobeSelected = StrobeFlash,
        BrightDark = StrobeFlash,
        SlowBlink = StrobeFlash,

        StrobeAllScreensLampOff = StrobePulse,
        Flicker = StrobePulse,
        VerySlowBlink = StrobePulse,
    }

    /// <summary>
    /// A bitmap carried over the wire as PNG bytes.
    /// </summary>
    [DataContract]
    public class AcwBitmap
    {
        public AcwBitmap()
        {
        }

        public AcwBitmap(Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                Data = stream.ToArray();
            }
        }

        [DataMember]
        public byte[] Data { get; set; }

        /// <summary>
        /// A new Bitmap of the image, owned by the caller.
        /// </summary>
        public static Bitmap LocalBitmap(AcwBitmap image)
        {
            using (var stream = new MemoryStream(image.Data))
            using (var decoded = Image.FromStream(stream))
            {
                return new Bitmap(decoded);
            }
        }
    }
}
