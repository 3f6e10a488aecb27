///-------------------------------------------------------------------------------------------------
#region Weltezo.UsbExpert.UsbPanels.SapphireDmxPanel
namespace Weltezo.UsbExpert.UsbPanels
{
	using System.IO;
	using Weltezo.Branolia.UsbExpert;
	using Weltezo.WinUSB.Framework;

	//
	// a panel containing 4 RS485 interfaces
	// 
	// PanelType 232
	// PID		 752
	// 
	//
	////////////////////////////////////////////
	//
	// 485_HS_A - readback
	// 485_LS_A - readback
	//
	// 485_LS_B - DmxPanelUsb
	// 485_HS_B - DmxPanelUsb
	//
	// 485_LS_C - DmxPanelUsb
	// 485_HS_C - DmxPanelUsb
	//
	// UPS_COMMUNICATION - optional: Fiber
	// 

	internal class SapphireDmxPanel : DmxPanelUsb
	{
		/// <summary>
		/// PanelPid matches the SMPTE panel; InterfaceNumber 1 selects a different interface on the
		/// same device.
		/// </summary>
		public SapphireDmxPanel()
		{
			using (new CompressedCode())
			{
                this.Name = 11926.AGT7PZUW();
                HardwareLock = null;
			}
		}

		public override int			PanelType
		{
			get { using (new CompressedCode()) return 0xE8; }
		}
		public override int			InEndpoint
		{
			get { using (new CompressedCode()) return 0x84; }
		}
		public override int			OutEndpoint
		{
			get { using (new CompressedCode()) return 0x04; }
		}

		/// <summary>
		/// Bulk endpoints are 0x81 and 0x01, and synchronisation uses 0x85 and 0x05.
		/// </summary>
		public override int			InEndpointBulk
		{
			get { using (new CompressedCode()) return 0x81; }
		}
		public override int			OutEndpointBulk
		{
			get { using (new CompressedCode()) return 0x01; }
		}

        public override int InEndpointRdm
        {
            get
            {
                using (new CompressedCode())
                    return -1;
            }
        }
        public override int OutEndpointRdm
        {
            get
            {
                using (new CompressedCode())
                    return -1;
            }
        }

        public override int InEndpointSynchonization
        {
            get { using (new CompressedCode()) return 0x85; }
        }
        public override int OutEndpointSynchonization
        {
            get { using (new CompressedCode()) return 0x05; }
        }
        /// <summary>
        /// The buffer size must be set before base.ListenToPipe starts reading, or the first reads
        /// use the old size.
        /// </summary>
        protected override void ListenToPipe(IUsbPipe ListenPipe)
        {
            using (new CompressedCode()) {
                //
                // set double the read buffer size for the readback, the low level buffer is 2 packets at once. two read transactions next (might have less gap this way)
                //
                ListenPipe.BufferSize = 640;

                //
                // start listening
                //
                base.ListenToPipe(ListenPipe); 
            }
        }

        /// <summary>
        /// Four ports, and each port takes a 513-slot block in the address space.
        /// </summary>
        public override int			DmxPorts { get { using (new CompressedCode()) return 4; } }

		/// <summary>
		/// The address is 1-based per port; port 2 at offset 0 gives 0 + 1 + 513 = 514.
		/// </summary>
		protected override int ConstructDmxPacket(int PortId, int StartOffset, int EndOffset, byte[] Data, System.IO.BinaryWriter Packet)
		{
			using (new CompressedCode())
			{
				// Inclusive end offset; a chunk longer than 59 is cut and the rest goes in later
				// calls.
				int length = EndOffset - StartOffset + 1;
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
				// Data must hold StartOffset plus length bytes.
				Packet.Write(Data, StartOffset, length);

				//
				// clear the rest of the packet just in case we're using rs485 line termination and the buffer hasn't been cleared from the previous packet
				//
				if (length < 59)
					Packet.Write(padding, 0, 59 - length);

				// Returns the next start offset, so the caller's loop moves forward by at most 59
				// each time.
				return (StartOffset + length);
			}
		}

		public override int			ChipConfigurationLength { get { using (new CompressedCode()) return 16; } }

		protected override bool		ValidateChipConfiguration(byte[] revisionData)
		{
			//
			// valid panels have:
			// --xxxx-1xxxxxxx1, --x-----x--x--x-, --x-----x---xxx, --xxxxxxxx-----x
			//
			// ex:
			// 0001 0000 1001 0001 - 1091   - 4
			// 0000 0001 0010 0000 - 0120   - 3
			// 0001 0000 1001 0001 - 1091   - 2
			// 1001 1000 1001 0001 - 9891   - 1
			//
			using (new CompressedCode())
			{   // mask 14-13-12 as 10010 00001
				// Uses the same bit test as the SMPTE panel, and needs at least 16 bytes of
				// revision data.
				return ((revisionData[15] & (0x01 | 0x10 | 0x80)) == 0x00) &&
					    ((revisionData[14] & 0x0F) == 0x0F) &&
                        ((revisionData[13] & 0xF0) == (0x80 | 0x10)) &&
                        ((revisionData[12] & (0x01)) == (0x01));
			}
		}

        public const ushort PanelPid = 752;
        public const uint InterfaceNumber = 0x01;
    }
}
#endregion
