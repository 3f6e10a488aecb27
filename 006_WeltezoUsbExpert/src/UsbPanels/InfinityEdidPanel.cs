/*
 * Configures an EDID panel only through constant overrides: name, IN/OUT endpoint 2 (0x82/0x02),
 * panel type 0xAC and an index one above the base class's value. No other behaviour is added in
 * this class.
 */
namespace Weltezo.UsbExpert.UsbPanels
{
    //
    // a panel containing an monitor EDID eeprom loaded through the D-SUB interface
    //
    // PanelType 172
    // PID		 768
    //

    using Weltezo.UsbExpert.Panels;

    internal class InfinityEdidPanel : EdidPanel
    {
        public InfinityEdidPanel()
        {
            using (new CompressedCode())
            {
                this.Name = 11730.AGT7PZUW();
                HardwareLock = null;
            }
        }

        public override int  InEndpoint
        {
            get
            {
                using (new CompressedCode())
                    return 0x82;
            }
        }
        public override int OutEndpoint
        {
            get
            {
                using (new CompressedCode())
                    return 0x02;
            }
        }

        /// <summary>
        /// 0xAC is 172, matching the header comment.
        /// </summary>
        public override int  PanelType
        {
            get
            {
                using (new CompressedCode())
                    return 0xAC;
            }
        }

        public override int  PanelIndex
        {
            get
            {
                using (new CompressedCode())
                {
                    // e.g. a base index of 2 gives 3.
                    int base_panelIndex = base.PanelIndex;

                    return (base_panelIndex + 1);
                }
            }
        }

        public override int ChipConfigurationChecksum { get { using (new CompressedCode()) { return 2885; } } }
        public override int ChipConfigurationLength { get { using (new CompressedCode()) { return 16; } } }

        /// <summary>
        /// 768 is 0x300.
        /// </summary>
        public const ushort PanelPid = 768;
        public const uint InterfaceNumber = 0x00;

    }
}
