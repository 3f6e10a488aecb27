/*
 * Describes interface 0 of a USB device that shares PanelPid 1072 with AiQ3SmptePanel, which uses
 * interface 1. It overrides the endpoints, panel type and chip configuration values that its
 * FaderKeyPanelUsb base uses.
 */
using Weltezo.Branolia.UsbExpert;
using Weltezo.UsbExpert.Panels;

namespace Weltezo.UsbExpert.UsbPanels
{
    internal class AiQ3AuxilaryPanel : FaderKeyPanelUsb
    {
        public const ushort PanelPid = 1072;
        public const uint InterfaceNumber = 0;

        public AiQ3AuxilaryPanel()
        {
            Name = "AI Remote Auxilary";
            HardwareLock = null;
        }

        public override int InEndpoint
        {
            get
            {
                return 130;
            }
        }

        public override int OutEndpoint
        {
            get
            {
                return 2;
            }
        }

        public override int PanelType
        {
            get
            {
                return 115;
            }
        }

        public override int PanelIndex
        {
            get
            {
                // Offsets the inherited index by one, so a base index of 3 is reported as 4.
                return base.PanelIndex + 1;
            }
        }

        public override int ChipConfigurationChecksum
        {
            get
            {
                return 2885;
            }
        }

        public override int ChipConfigurationLength
        {
            get
            {
                return 16;
            }
        }
    }
}
