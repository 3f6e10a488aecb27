/*
 * Defines a mobile wing as a fader/key panel with tri-state LEDs and no hardware lock. Its type
 * code is fixed and its index is one above the base. It accepts a chip configuration only when
 * bytes 12 to 15 of the revision data pass the four bit tests QuartzMainPanelUsb also uses.
 */
using System.Runtime.CompilerServices;
using Weltezo.Branolia.UsbExpert;
using Weltezo.UsbExpert.PanelEncryption;

namespace Weltezo.UsbExpert.Panels
{
    internal class TitanMobileWingPanelUsb : FaderKeyPanelUsb
    {
        public const ushort PanelPid = 0x0320;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TitanMobileWingPanelUsb()
          : base()
        {
            Name = "TitanMobile Wing";
            TriStateLedsEnabled = true;
            Encryption.EncryptionKey key = new Encryption.EncryptionKey();
            key.x1 = 1; key.x2 = 52; key.x3 = 57; key.x4 = 15; key.x5 = 21; key.x6 = 30; key.x7 = 2;
            key.x8 = 56; key.x9 = 6; key.x10 = 16; key.x11 = 31; key.x12 = 42; key.x13 = 41; key.x14 = 36;
            key.x1B = BITS.BIT2; key.x2B = BITS.BIT2; key.x3B = BITS.BIT6; key.x4B = BITS.BIT2;
            key.x5B = BITS.BIT4; key.x6B = BITS.BIT1; key.x7B = BITS.BIT5;
            key.x8B = BITS.BIT6; key.x9B = BITS.BIT4; key.x12B = BITS.BIT3;
            key.m13 = 150; key.m14 = 201;
            key.CodeIndex = 3;
            key.Pid = 0x0320;

            HardwareLock = null;
        }

        public override int PanelType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return 0xA5; }
        }

        /// <summary>
        /// One above the base index; a base index of 0 becomes 1.
        /// </summary>
        public override int PanelIndex
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return base.PanelIndex + 1; }
        }

        public override int ChipConfigurationLength { [MethodImpl(MethodImplOptions.NoInlining)] get { return 0x10; } }

        /// <summary>
        /// revisionData must hold at least 16 bytes. Byte 15 = 0x01 fails because bit 0 must be
        /// clear, while 0x02 passes that test.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool ValidateChipConfiguration(byte[] revisionData)
        {
            return ((revisionData[15] & 0x91) == 0) &&
                   ((revisionData[14] & 0x0F) == 0x0F) &&
                   ((revisionData[13] & 0xF0) == 0x90) &&
                   ((revisionData[12] & 0x1) == 0x01);
        }
    }
}
