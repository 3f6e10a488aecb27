/*
 * Presents interface 1 of the PanelPid 1072 device as a timecode receiver built on DmxPanelUsb
 * with no DMX ports. ConstructDmxPacket packs at most 59 bytes of a DMX buffer into one fixed-size
 * raw packet. ValidateChipConfiguration accepts the device only when specific bits of revision
 * bytes 12 to 15 match.
 */
using Weltezo.Branolia.UsbExpert;
using System.IO;

namespace Weltezo.UsbExpert.UsbPanels
{
    internal class AiQ3SmptePanel : DmxPanelUsb
    {
        public const ushort PanelPid = 1072;
        public const uint InterfaceNumber = 1;

        public AiQ3SmptePanel()
        {
            Name = "AI Remote SMPTE";
            HardwareLock = null;
        }

        public override PanelRoles Roles
        {
            get
            {
                return PanelRoles.TimecodeReceiver;
            }
        }

        public override int PanelType
        {
            get
            {
                return 115;
            }
        }

        public override int InEndpoint
        {
            get
            {
                // 132 is 0x84, the IN direction bit plus endpoint 4, which pairs with OutEndpoint
                // 4.
                return 132;
            }
        }

        public override int OutEndpoint
        {
            get
            {
                return 4;
            }
        }

        public override int InEndpointRdm
        {
            get
            {
                return -1;
            }
        }

        public override int OutEndpointRdm
        {
            get
            {
                return -1;
            }
        }

        public override int InEndpointSynchonization
        {
            get
            {
                return -1;
            }
        }

        public override int OutEndpointSynchonization
        {
            get
            {
                return -1;
            }
        }

        public override int DmxPorts
        {
            get
            {
                return 0;
            }
        }

        protected override int ConstructDmxPacket(int PortId, int StartOffset, int EndOffset, byte[] Data, BinaryWriter Packet)
        {
            byte[] blank = new byte[60];
            // The range is inclusive and capped at 59 bytes per packet; the caller resumes from
            // the returned offset.
            int length = EndOffset - StartOffset + 1;

            if (length > 59)
            {
                length = 59;
            }

            // The address counts from 1 and each port spans 513 slots, so port 2 starting at
            // offset 0 gives 1 + 513 = 514.
            base.ConstructPacketHeader(Packet, (byte)PanelDefs.PanelCommands.HostRawDmxPacket, (ushort)((StartOffset + 1) + ((PortId - 1) * 513)));
            Packet.Write((byte)length);
            Packet.Write(Data, StartOffset, length);

            // Zero padding keeps the payload at 59 bytes, so 10 data bytes are followed by 49
            // blanks.
            if (length < 59)
            {
                Packet.Write(blank, 0, 59 - length);
            }

            // StartOffset + length is the offset of the next unsent byte, so a range of 0 to 511
            // returns 59.
            return StartOffset + length;	// Number of bytes constructed
        }

        public override int ChipConfigurationLength
        {
            get
            {
                return 16;
            }
        }

        protected override bool ValidateChipConfiguration(byte[] revisionData)
        {
            byte Input;
            byte DirectionType;

            // Bits 0, 4 and 7 of the last byte should be cleared and bit 0 of the first byte should be set
            if ((revisionData[12] & 0x01) != 0x01 ||
                (revisionData[15] & 0x91) != 0x00)
            {
                return false;
            }

            // Only the high nibble of byte 13 and the low nibble of byte 14 are compared; the
            // other nibbles may hold anything.
            Input = (byte)(revisionData[13] & 0xf0);
            DirectionType = (byte)(revisionData[14] & 0x0f);

            // Expected input and direction configuration
            return (Input == 0x90 &&
                    DirectionType == 0x0F);
        }
    }
}
