/*
 * Controls a panel's backlight strobe, brightness and contrast through its own ACW Screens
 * connection, which the constructor opens and Dispose closes. The setters send values only while
 * the link is alive, and property replies refresh the cached brightness and contrast without
 * sending anything back.
 */
using System;
using Weltezo.Branolia.UsbExpert;

namespace Weltezo.Screens.Framework
{
    public class ScreenBacklight: IDisposable
    {
        private int screenId;
        private StrobeStates strobe;
        private int brightness;
        private int contrast;
        private Weltezo.Branolia.UsbExpert.Screens acwScreen = new Weltezo.Branolia.UsbExpert.Screens();

        private Weltezo.Branolia.UsbExpert.Screens AcwScreen
        {
            get { return acwScreen; }
        }

        /// <summary>
        /// ConnectToAcw runs before ScreenId is assigned, so its request carries the default id 0;
        /// the ScreenId setter then asks again for the real panel.
        /// </summary>
        public ScreenBacklight(int screenId)
        {
            ConnectToAcw();
            this.ScreenId = screenId;
        }

        public int ScreenId
        {
            get { return screenId; }
            set
            {
                screenId = value;

                if (AcwScreen.IsAlive())
                {
                    AcwScreen.RequestProperties(new UsbPanelItem(screenId));    
                }
            }
        }

        public StrobeStates Strobe
        {
            get { return strobe;  }
            set
            {
                // A change is stored only if it can be sent; while the link is down the value is
                // discarded and the getter keeps the old state.
                if (strobe != value)
                {
                    if (AcwScreen.IsAlive())
                    {
                        strobe = value;
                        AcwScreen.Backlight(new ScreenStrobe(screenId, 0, value));
                    }
                }
            }
        }

        public int Brightness
        {
            get { return brightness; }
            set
            {
                if (AcwScreen.IsAlive())
                {
                    brightness = value;
                    // Levels are sent as fractions of 1000: a Brightness of 500 goes out as 0.5.
                    AcwScreen.Brightness(new PanelItemLevel(screenId, 0, (float) brightness/1000));
                }
            }
        }

        public int Contrast
        {
            get { return contrast; }
            set
            {
                if (AcwScreen.IsAlive())
                {
                    contrast = value;
                    AcwScreen.Contrast(new PanelItemLevel(screenId, 0, (float) contrast/1000));
                }
            }
        }

        protected void DisconnectAcw()
        {
               AcwScreen.Disconnect();
        }

        protected void ConnectToAcw()
        {
            // This guard stops repeated calls on a connected link from adding the handler a second
            // time.
            if (!AcwScreen.Connected)
            {
                AcwScreen.OnNewProperties += AcwScreen_OnNewProperties;
                AcwScreen.Connect();

                AcwScreen.RequestProperties(new UsbPanelItem(screenId));
            }
        }

        void AcwScreen_OnNewProperties( System.Collections.Generic.List<ScreenProperties> value )
        {
            foreach (ScreenProperties p in value)
            {
                if (p.PanelId == screenId)
                {
                    // The fields are written directly rather than through the setters, so a reply
                    // is not echoed back to the device; a value of 0.7505 becomes 750 because the
                    // cast truncates.
                    this.brightness = (int)(p.Brightness * 1000);
                    this.contrast = (int)(p.Contrast * 1000);
                }
            }
        }


        public void Dispose()
        {
          DisconnectAcw();
        }
    }
}
