/*
 * Defines a program panel as a fader/key panel with tri-state LEDs and a hardware lock built from
 * a fixed key whose Pid equals PanelPid. Apart from the name, type code and Pid, its key values
 * and its chip configuration offset, length and checksum are the same numbers
 * QuartzAuxiliaryPanelUsb uses.
 */
using System.Runtime.CompilerServices;
using Weltezo.Branolia.UsbExpert;
using Weltezo.UsbExpert.MessageFilters;
using Weltezo.UsbExpert.PanelEncryption;

namespace Weltezo.UsbExpert.Panels
{
    internal class TigerIIProgramPanelUsb : FaderKeyPanelUsb
    {
        public const ushort PanelPid = 0x0330;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TigerIIProgramPanelUsb()
          : base()
        {
            Name = "TigerII Program";
            TriStateLedsEnabled = true;
            Encryption.EncryptionKey key = new Encryption.EncryptionKey();
            key.x1 = 38; key.x2 = 17; key.x3 = 04; key.x4 = 58; key.x5 = 12; key.x6 = 22; key.x7 = 08;
            key.x8 = 51; key.x9 = 15; key.x10 = 07; key.x11 = 39; key.x12 = 44; key.x13 = 20; key.x14 = 43;
            key.x1B = BITS.BIT5; key.x2B = BITS.BIT6; key.x3B = BITS.BIT7; key.x4B = BITS.BIT7;
            key.x5B = BITS.BIT0; key.x6B = BITS.BIT0; key.x7B = BITS.BIT7;
            key.x8B = BITS.BIT1; key.x9B = BITS.BIT7; key.x12B = BITS.BIT2;
            key.m13 = 122; key.m14 = 183;
            key.CodeIndex = 0x04;
            key.Pid = 0x0330;

            HardwareLock = new Encryption(key);
        }

        /// <summary>
        /// Only the type code is overridden here; PanelIndex, Roles and the endpoints keep their
        /// FaderKeyPanelUsb values.
        /// </summary>
        public override int PanelType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return 0xAA; }
        }

        // Ints in hexadecimals for debugging
        public override int ChipConfigurationOffset { [MethodImpl(MethodImplOptions.NoInlining)] get { return 0x0C; } }
        /// <summary>
        /// There is no ValidateChipConfiguration override, so these values are left to whatever
        /// check the base class performs.
        /// </summary>
        public override int ChipConfigurationLength { [MethodImpl(MethodImplOptions.NoInlining)] get { return 0x10; } }
        public override int ChipConfigurationChecksum { [MethodImpl(MethodImplOptions.NoInlining)] get { return 0x253; } }
    }
}
