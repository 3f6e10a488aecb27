/*
 * Defines the main panel as a fader/key panel with tri-state LEDs enabled and a hardware lock
 * built from a fixed key whose Pid matches PanelPid. Its index is one above the base index. It
 * accepts a chip configuration only when four bit tests on bytes 12 to 15 of the revision data all
 * pass.
 */
using System.Runtime.CompilerServices;
using Weltezo.Branolia.UsbExpert;
using Weltezo.UsbExpert.MessageFilters;
using Weltezo.UsbExpert.PanelEncryption;

namespace Weltezo.UsbExpert.Panels
{
    internal class QuartzMainPanelUsb : FaderKeyPanelUsb
    {
        public const ushort PanelPid = 0x0294;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public QuartzMainPanelUsb()
          : base()
        {
            Name = "Quartz Main";
            TriStateLedsEnabled = true;
            Encryption.EncryptionKey key = new Encryption.EncryptionKey();
            key.x1 = 27; key.x2 = 23; key.x3 = 22; key.x4 = 42; key.x5 = 07; key.x6 = 44; key.x7 = 24;
            key.x8 = 54; key.x9 = 42; key.x10 = 06; key.x11 = 25; key.x12 = 28; key.x13 = 08; key.x14 = 55;
            key.x1B = BITS.BIT1; key.x2B = BITS.BIT3; key.x3B = BITS.BIT5; key.x4B = BITS.BIT5;
            key.x5B = BITS.BIT0; key.x6B = BITS.BIT5; key.x7B = BITS.BIT7;
            key.x8B = BITS.BIT2; key.x9B = BITS.BIT7; key.x12B = BITS.BIT0;
            key.m13 = 5; key.m14 = 45;
            key.CodeIndex = 6;
            key.Pid = 0x0294;

            // The key fields are passed to the Encryption object that becomes this panel's lock.
            HardwareLock = new Encryption(key);
        }

        public override int PanelType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return 0x98; }
        }

        public override int PanelIndex
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return base.PanelIndex + 1; }
        }

        public override int ChipConfigurationLength { [MethodImpl(MethodImplOptions.NoInlining)] get { return 0x10; } }

        /// <summary>
        /// Only bytes 12 to 15 are read, so revisionData needs at least 16 bytes, matching
        /// ChipConfigurationLength 0x10, or indexing throws. Byte 15 must have bits 0, 4 and 7
        /// clear, byte 14 its low four bits set, byte 13 a high nibble of exactly 9 and byte 12 bit
        /// 0 set. For example, byte 13 = 0x9C passes and 0x8C fails.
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
