/*
 * Drives the ShowSafe main window and a screen backlight whose blink pattern follows the static
 * tracking state of Diamond4Interface. The constructor subscribes to the static
 * TrackingStateChanged event, but the backlight is created only in Start. Start must therefore run
 * before that event is handled, and after Stop screenLight is null again. Start builds the
 * backlight and the window, loads any menus from the Menus folder next to the executable, and
 * connects the Diamond4 interface. It then sets the initial backlight, connects the window's
 * AcwScreenConnector and shows the window.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Weltezo.Branolia.UsbExpert;
using Weltezo.Menus;
using Weltezo.Screens.Framework;

namespace Weltezo.ShowSafe.Controller
{
    public class ScreenManager
    {
        #region Private Data Members ***********************************

        private enum ConnectionStates
        {
            NotConnected,
            Connecting,
            Error,
            Connected
        }

        /// <summary>
        /// Passed to the ScreenBacklight created in Start.
        /// </summary>
        private const int showSafeScreenId = 113;

        private ScreenBacklight screenLight;


        private Diamond4Interface d4Interface = new Diamond4Interface();

        private ShowSafeMain showSafeWindow;
        private MenuManager menu = new MenuManager();
        private ContainerForm dummy;

        #endregion

        #region Constructor ********************************************

        public ScreenManager()
        {
            // The event is static, so the handler is attached to the type rather than to
            // d4Interface, and it keeps this instance referenced until it is removed.
            Diamond4Interface.TrackingStateChanged += new EventHandler(d4Interface_TrackingStateChanged);
        }

        #endregion
        #region Private Event Handlers **********************************

        private void d4Interface_TrackingStateChanged(object sender, EventArgs e)
        {
            UpdateBacklight();
        }

        #endregion

        #region Public Methods ******************************************

        public void Start()
        {
            string menuPath = "";

            screenLight = new ScreenBacklight(showSafeScreenId);

            showSafeWindow = new ShowSafeMain();
            showSafeWindow.Menu = menu;

            menuPath = Path.Combine(Application.StartupPath, "Menus");

            // A missing Menus folder is not an error; no menus are loaded in that case.
            if (Directory.Exists(menuPath))
            {
                menu.LoadMenuFolder(new DirectoryInfo(menuPath));
            }

                d4Interface.Connect();

                // Runs after Connect so that the first backlight setting reflects the state the
                // connection attempt left behind.
                UpdateBacklight();

                // The screen sets up its layer and size when its connector raises Connected.
                showSafeWindow.AcwConnector = new AcwScreenConnector();
                showSafeWindow.AcwConnector.ConnectToAcw();

                showSafeWindow.Show();
        }

        #endregion

        private void registryWatch_RegChanged(object sender, EventArgs e)
        {
            UpdateBacklight();
        }

        /// <summary>
        /// NotConnected and Connected both map to Off (steady), so only Connecting (fast) and Error
        /// (slow) strobe.
        /// </summary>
        private void UpdateBacklight()
        {
            switch (Diamond4Interface.TrackingState)
            {
                case Diamond4Interface.TrackingStates.NotConnected:
                    screenLight.Strobe = StrobeStates.Off;
                    break;
                case Diamond4Interface.TrackingStates.Connecting:
                    screenLight.Strobe = StrobeStates.SlowBlink;
                    break;
                case Diamond4Interface.TrackingStates.Error:
                    screenLight.Strobe = StrobeStates.VerySlowBlink;
                    break;
                case Diamond4Interface.TrackingStates.Connected:
                    screenLight.Strobe = StrobeStates.Off;
                    break;
            }
        }

        public void Stop()
        {
            // Calling Stop before Start throws, since the window and the backlight are created
            // only in Start.
            showSafeWindow.Dispose();
            screenLight.Dispose();
            screenLight = null;
        }
    }
}
