/*
 * Configures a DMX-class panel with a fixed role value and zero DMX ports. It uses endpoint pairs
 * 0x82/0x02 and 0x83/0x03, with -1 for the RDM and synchronization endpoints. Outgoing DMX data is
 * cut into chunks of a length byte plus 59 data bytes. Chip configuration is checked against the
 * same bit patterns as SapphireFaderPanel.
 */
namespace Weltezo.UsbExpert.UsbPanels
{
	using System.IO;
	using Weltezo.Branolia.UsbExpert;

	//
	// a panel containing XLR2's to RJ45's with the XLR-3 for LTC
	// 
	// PanelType 0xE0
	// PID		 0x2F0
	//

	internal class SapphireSmptePanel : DmxPanelUsb
	{
		public SapphireSmptePanel()
		{
			using (new CompressedCode())
			{
                this.Name = 11882.AGT7PZUW();
                HardwareLock = null;
			}
		}

		public override PanelRoles	Roles
		{
            get
            {
                using (new CompressedCode())
                    return (PanelRoles)(0x08 | 0x400);
            }
		}

		public override int			PanelType
		{
			get
			{
                using (new CompressedCode())
                    return 0xE0;
			}
		}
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

		public override int			InEndpointBulk
		{
			get
			{
                using (new CompressedCode())
					return 0x83;
			}
		}
		public override int			OutEndpointBulk
		{
			get
			{
                using (new CompressedCode())
					return 0x03;
			}
		}

		public override int			InEndpointRdm
		{
            get
            {
                using (new CompressedCode())
                    return -1;
            }
		}
		public override int			OutEndpointRdm
		{
            get
            {
                using (new CompressedCode())
                    return -1;
            }
		}

		public override int			InEndpointSynchonization
		{
            get
            {
                using (new CompressedCode())
                    return -1;
            }
		}
		public override int			OutEndpointSynchonization
		{
            get
            {
                using (new CompressedCode())
                    return -1;
            }
		}

        public override int DmxPorts
        {
            get { return 0; }
        }

		protected override int ConstructDmxPacket(int PortId, int StartOffset, int EndOffset, byte[] Data, System.IO.BinaryWriter Packet)
		{
			using (new CompressedCode())
			{
				// The offsets are inclusive and the count is capped at 59; e.g. StartOffset 0 and
				// EndOffset 511 send 59 bytes and return 59 as the next start.
				int length = EndOffset - StartOffset + 1;
				// Zeros fill short chunks, so every body is 60 bytes. The header address is
				// StartOffset + 1 + (PortId - 1) * 513; e.g. port 2 from offset 0 gives 514.
				byte[] padding = new byte[60];

				//
				// limit the size of the packet to 59
				//
				if (length > 59)
					length = 59;

				//
				// write out the packet header
				//
				ConstructPacketHeader(packet: Packet, commandType: (byte)PanelDefs.PanelCommands.HostRawDmxPacket, sizeOrAddress: (ushort)(StartOffset + 1 + (PortId - 1) * 513));

				//
				// write out the data
				//
				Packet.Write((byte)length);
				// Data must hold at least StartOffset + length bytes.
				Packet.Write(Data, StartOffset, length);

				//
				// clear the rest of the packet just in case we're using rs485 line termination and the buffer hasn't been cleared from the previous packet
				//
				if (length < 59)
					Packet.Write(padding, 0, 59 - length);

				// The caller passes this back as StartOffset for the next chunk.
				return (StartOffset + length);
			}
		}

		public override int			ChipConfigurationLength { get { using (new CompressedCode()) return 16; } }

		protected override bool		ValidateChipConfiguration(byte[] revisionData)
		{
			using (new CompressedCode())
			{   // mask 14-13-12 as 10010 00001
				// Same test as SapphireFaderPanel: byte 15 bits 0, 4, 7 clear; byte 14 low nibble
				// set; byte 13 high nibble 1001; byte 12 bit 0 set.
				return ((revisionData[15] & (0x01 | 0x10 | 0x80)) == 0x00) &&
					    ((revisionData[14] & 0x0F) == 0x0F) &&
                        ((revisionData[13] & 0xF0) == (0x80 | 0x10)) &&
                        ((revisionData[12] & (0x01)) == (0x01));
			}
		}

        /// <summary>
        /// 752 is 0x2F0, the same PID SapphireDmxPanel declares; that class uses InterfaceNumber 1,
        /// this one 0.
        /// </summary>
        public const ushort PanelPid = 752;
        public const uint InterfaceNumber = 0x00;
	}
}
