/*
 * Sets up a fader-key panel of type 64 and gives it an Encryption hardware lock built from a fixed
 * key.
 */
using Weltezo.UsbExpert.PanelEncryption;

namespace Weltezo.UsbExpert.Panels
{
    internal class TouchProgramPanelUsb : FaderKeyPanelUsb
    {
        public const ushort PanelPid = 592;

        public TouchProgramPanelUsb()
        {
            this.Name = "LINK iPort";
            // Each key field is assigned from fixed constants before the struct is passed to
            // Encryption. Pid carries the same value as PanelPid, 592.
            Encryption.EncryptionKey encryptionKey = default(Encryption.EncryptionKey);
            encryptionKey.x1 = 0x0F;
            encryptionKey.x2 = 0x2E;
            encryptionKey.x3 = 0x30;
            encryptionKey.x4 = 0x20;
            encryptionKey.x5 = 0x09;
            encryptionKey.x6 = 0x31;
            encryptionKey.x7 = 0x37;
            encryptionKey.x8 = 0x27;
            encryptionKey.x9 = 0x06;
            encryptionKey.x10 = 0x1F;
            encryptionKey.x11 = 0x08;
            encryptionKey.x12 = 0x0E;
            encryptionKey.x13 = 0x1F;
            encryptionKey.x14 = 0x39;
            encryptionKey.x1B = BITS.BIT0;
            encryptionKey.x2B = BITS.BIT4;
            encryptionKey.x3B = BITS.BIT2;
            encryptionKey.x4B = BITS.BIT0;
            encryptionKey.x5B = BITS.BIT5;
            encryptionKey.x6B = BITS.BIT2;
            encryptionKey.x7B = BITS.BIT6;
            encryptionKey.x8B = BITS.BIT5;
            encryptionKey.x9B = BITS.BIT5;
            encryptionKey.x12B = BITS.BIT6;
            encryptionKey.m13 = 0xC5;
            encryptionKey.m14 = 0x27;
            encryptionKey.CodeIndex = 2;
            encryptionKey.Pid = 592;
            // HardwareLock is set only after every key field has been assigned.
            this.HardwareLock = new Encryption(encryptionKey);
        }

        public override int PanelType
        {
            get
            {
                return 64;
            }

        }



    }
}
