/*
 * Describes a USB panel with a screen. Endpoints, panel type and index come from constant
 * overrides. Every screen call (contrast, brightness, backlight strobe, current properties) goes
 * to one ScreenMessageFilter, which the constructor also registers for GetParameters messages.
 */
namespace Weltezo.UsbExpert.UsbPanels
{
    using System.Drawing;
    using System.Collections.Generic;
    using Weltezo.Branolia.UsbExpert;
    using Weltezo.UsbExpert.MessageFilters;
    using Weltezo.UsbExpert.Panels;
    using Weltezo.WinUSB.Framework;

    //
    // a panel containing a D-SUB interface for VGA and soft keys
    //
    // PanelType 174
    // PID		 784
    //

    internal class InfinityDsbPanel : FaderKeyPanelUsb, IScreenPanel
    {
        /// <summary>
        /// Created once in the constructor and never replaced; the screen methods rely on it being
        /// set by then.
        /// </summary>
        private ScreenMessageFilter ScreenMessageFilter;

        public InfinityDsbPanel()
        {
            using (new CompressedCode())
            {
                this.Name = 11772.AGT7PZUW();
                HardwareLock = null;

                // Roles is read here, during construction; this class's override returns a
                // constant, so the filter sees the primary, secondary and touch roles.
                this.ScreenMessageFilter = new ScreenMessageFilter(this, this.Roles, 1, 320, 240);
                this.RegisterMessageFilter(PanelDefs.PanelCommands.GetParameters, this.ScreenMessageFilter);
            }
        }

        /// <summary>
        /// 0x82 is IN endpoint 2, since bit 7 marks the device-to-host direction in USB; it pairs
        /// with OUT endpoint 0x02.
        /// </summary>
        public override int			InEndpoint
        {
            get
            {
                using (new CompressedCode())
                    return 0x82;
            }
        }
        public override int			OutEndpoint
        {
            get
            {
                using (new CompressedCode())
                    return 0x02;
            }
        }

        /// <summary>
        /// 0xAE is 174, the panel type in the header comment.
        /// </summary>
        public override int PanelType
        {
            get
            {
                using (new CompressedCode())
                    return 0xAE;
            }
        }

        public override int PanelIndex
        {
            get
            {
                using (new CompressedCode())
                {
                    // One above the base class's index; e.g. base 0 gives 1.
                    int base_panelIndex = base.PanelIndex;

                    return (base_panelIndex + 1);
                }
            }
        }
        public override int			ChipConfigurationChecksum { get { using (new CompressedCode()) { return 2885; } } }
        public override int			ChipConfigurationLength { get { using (new CompressedCode()) { return 16; } } }

        public override PanelRoles Roles
        {
            get
            {
                using (new CompressedCode())
                    return (PanelRoles.Primary | PanelRoles.Secondary | PanelRoles.TouchCapable);
            }
        }

        public void DrawScreen(int screenId, int layerId, byte[] BitBuffer)
        {
        }
        public void DrawScreen(int screenId, int layerId, Bitmap BitBuffer)
        {
        }

        /// <summary>
        /// Contrast, brightness and strobe all pass the screen id through unchanged; the filter
        /// does the work.
        /// </summary>
        public void SetContrast(int screenId, float percentageValue)
        {
            using (new CompressedCode())
                this.ScreenMessageFilter.SetContrast(screenId, percentageValue);
        }

        public void SetBrightness(int screenId, float percentageValue)
        {
            using (new CompressedCode())
                this.ScreenMessageFilter.SetBrightness(screenId, percentageValue);
        }

        public void	SetBacklightStrobe(int screenId, StrobeStates state)
        {
            using (new CompressedCode())
                this.ScreenMessageFilter.SetBacklightStrobe(screenId, state);
        }

        public List<ScreenProperties> CurrentProperties
        {
            get
            {
                using (new CompressedCode())
                    return this.ScreenMessageFilter.CurrentProperties;
            }
        }

        /// <summary>
        /// 784 is 0x310.
        /// </summary>
        public const ushort PanelPid = 784;
        public const uint InterfaceNumber = 0x00;
    }
}
