/*
 * Represents a wing panel with a small screen and lamp control, built on FaderKeyPanelUsb with no
 * hardware lock. The constructor creates a screen filter, starts its drawing with argument 3 and
 * registers it for GetParameters, then creates a lamp filter. Dispose stops that drawing before
 * the base cleanup runs. Screen, contrast, brightness, strobe and lamp calls are forwarded to the
 * filters, and RequestVersion adds a request for screen 0's properties. A chip configuration is
 * accepted only when bytes 12 to 15 pass the bit tests that QuartzMainPanelUsb also uses.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using Weltezo.Branolia.UsbExpert;
using Weltezo.UsbExpert.AbstractPanels;
using Weltezo.UsbExpert.MessageFilters;
using Weltezo.UsbExpert.PanelEncryption;

namespace Weltezo.UsbExpert.Panels
{
    internal class TigerTouchWingPanelUsb : FaderKeyPanelUsb, IScreenPanel, ILampControl
    {
        public const ushort PanelPid = 0x0340;

        /// <summary>
        /// Created in the constructor and used until Dispose, which calls StopDraw on it.
        /// </summary>
        private ScreenMessageFilter mScreenMessageFilter;
        private LampMessageFilter mLampMessageFilter;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TigerTouchWingPanelUsb()
          : base()
        {
            Name = "TigerTouch Wing";

            // No HardwareLock for wings
            HardwareLock = null;

            // Screen access
            this.mScreenMessageFilter = new ScreenMessageFilter(this, Roles, 1, 192, 64);
            // This StartDraw is matched only by the StopDraw in Dispose.
            this.mScreenMessageFilter.StartDraw(3);
            // The Roles value passed to the filter above already includes this class's UsbExpert
            // and LampControl flags, because the property is virtual.
            RegisterMessageFilter(PanelDefs.PanelCommands.GetParameters, mScreenMessageFilter);

            // Lamp Control
            this.mLampMessageFilter = new LampMessageFilter(this);
        }

        /// <summary>
        /// Stops drawing first, then runs the base cleanup, so the filter is no longer drawing when
        /// base.Dispose runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Dispose()
        {
            mScreenMessageFilter.StopDraw();
            base.Dispose();
        }

        public override int PanelType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return 0x52; }
        }

        /// <summary>
        /// Adds UsbExpert and LampControl to the base roles, keeping every base flag.
        /// </summary>
        public override PanelRoles Roles
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return base.Roles |
                       PanelRoles.UsbExpert |
                       PanelRoles.LampControl;
            }
        }

        public override int PanelIndex
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return base.PanelIndex + 1; }
        }

        /// <summary>
        /// Only the OUT bulk endpoint is overridden; the IN bulk endpoint stays at the base value.
        /// </summary>
        public override int OutEndpointBulk
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return 0x01; }
        }

        public override int ChipConfigurationLength { [MethodImpl(MethodImplOptions.NoInlining)] get { return 0x10; } }

        /// <summary>
        /// revisionData needs at least 16 bytes. Byte 15 must have bits 0, 4 and 7 clear, byte 14 a
        /// low nibble of 0xF, byte 13 a high nibble of 0x9 and byte 12 bit 0 set. For example,
        /// bytes 12 to 15 of 0x01, 0x90, 0x0F, 0x00 pass.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool ValidateChipConfiguration(byte[] revisionData)
        {
            return ((revisionData[15] & 0x91) == 0) &&
                   ((revisionData[14] & 0x0F) == 0x0F) &&
                   ((revisionData[13] & 0xF0) == 0x90) &&
                   ((revisionData[12] & 0x1) == 0x01);
        }
        #region IScreenPanel interface

        /// <summary>
        /// After the base version request, asks the screen filter for screen 0's properties, which
        /// are later read through CurrentProperties.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void RequestVersion()
        {
            base.RequestVersion();
            this.mScreenMessageFilter.RequestProperties(0);
        }

        /// <summary>
        /// Both overloads pass the image, as raw bytes or as a Bitmap, to the screen filter
        /// unchanged; unlike QuartzAuxiliaryPanelUsb, this panel draws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DrawScreen(int screenId, int layerId, byte[] imageBuffer)
        {
            this.mScreenMessageFilter.DrawScreen(screenId, layerId, imageBuffer);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DrawScreen(int screenId, int layerId, Bitmap screenImage)
        {
            this.mScreenMessageFilter.DrawScreen(screenId, layerId, screenImage);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetContrast(int screenId, float percentageValue)
        {
            this.mScreenMessageFilter.SetContrast(screenId, percentageValue);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBrightness(int screenId, float percentageValue)
        {
            this.mScreenMessageFilter.SetBrightness(screenId, percentageValue);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBacklightStrobe(int screenId, StrobeStates state)
        {
            this.mScreenMessageFilter.SetBacklightStrobe(screenId, state);
        }

        public List<ScreenProperties> CurrentProperties
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.mScreenMessageFilter.CurrentProperties; }
        }
        #endregion


        #region ILampControl interface

        /// <summary>
        /// Sets the screen filter and then the lamp filter to the same level.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLampIntensity(float level)
        {
            mScreenMessageFilter.SetLampIntensity(level);
            mLampMessageFilter.SetLampIntensity(level);
        }
        #endregion
    }
}
