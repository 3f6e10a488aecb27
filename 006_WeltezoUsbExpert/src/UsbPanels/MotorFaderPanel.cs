/*
 * Adds two-way fader traffic to FaderKeyPanelUsb. FaderLevel packets from the panel are split into
 * two-byte pairs and decoded into item, action and value. Moves requested through MoveFader are
 * queued per item and sent on the next Pulse. Callers and the pulse share the queue dictionary and
 * both lock it; only the newest value per item survives until it is flushed.
 */
namespace Weltezo.UsbExpert.UsbPanels
{
	using System;
    using System.IO;
    using System.Net;
    using System.Collections.Generic;
	using Weltezo.Branolia.UsbExpert;
	using Weltezo.UsbExpert.Panels;

	internal abstract class MotorFaderPanel : FaderKeyPanelUsb
	{
		/// <summary>
		/// Pending outgoing moves keyed by item id, filled by MoveFader and emptied by
		/// SendOutUpdates.
		/// </summary>
		private Dictionary<int, FaderValue>	FaderValuesOut;

		protected MotorFaderPanel()
		{
			using (new CompressedCode())
			{
				FaderValuesOut = new Dictionary<int, FaderValue>();
			}
		}

		public override PanelRoles Roles
		{
            get
            {
                using (new CompressedCode())
                    return base.Roles | PanelRoles.FloatingPoint;
            }
		}

		protected override void ProcessPacket(PanelDefs.PanelPacketHeader header, BinaryReader data)
		{
			using (new CompressedCode())
			{
				//
				// update the "last read" time
				//
				LastReadTime = Environment.TickCount / 1000.0;

				//
				// determine the size of the message
				//
				int Size = header.PacketSize;
				byte CommandType = header.CommandType;

				//
				// process the packet
				//
				switch (CommandType)
				{
					case (byte)PanelDefs.PanelCommands.FaderLevel:
						// Pairs are read only when the stream holds at least Size bytes; e.g. Size
						// 6 gives three pairs. An odd last byte stays unread, and FireChanges runs
						// even when nothing was read.
						if (data.BaseStream.Length >= Size)
							while (Size > 1)
							{ ProcessFaderLevel(data.ReadByte(), data.ReadByte()); Size -= 2; }

						FireChanges();
						break;

					default:
						base.ProcessPacket(header, data);
						break;
				}
			}
		}
		protected void ProcessFaderLevel(byte type, byte value)
		{
			using (new CompressedCode())
			{
				//
				// bit 7 : short or long track (0 or 1)
				// bit 6-5 : select
				// bit 4-0 : index
				//
				Weltezo.Branolia.UsbExpert.UsbPanelItem.Actions	action = (Weltezo.Branolia.UsbExpert.UsbPanelItem.Actions)((type >> 5) & 0x03);
				// e.g. type 0x45 gives action 2 and item 5; bit 7 is not used here.
				byte									item = (byte)(type & 0x1F);

				//
				// process it
				//
				ProcessFaderLevel(item, value, action, LastReadTime);
			}
		}

		public void					MoveFader(FaderValue value)
		{
			using (new CompressedCode())
			{
				lock (FaderValuesOut)
				{
					// A later move for the same item replaces the earlier one.
					FaderValuesOut[value.ItemId] = value;
				}
			}
		}

		private void				SendOutUpdates()
		{
			using (new CompressedCode())
			{
				// Nothing is written when the queue is empty.
				if (FaderValuesOut.Count > 0)
				{
					int				Length;
					int				Remaining;
					MemoryStream	updatePacket;

					lock (FaderValuesOut)
					{
						updatePacket = new MemoryStream(64);
						BinaryWriter	Packet = new BinaryWriter(updatePacket);

						// Each move counts as 6 bytes (item, value, speed), and a header announces
						// at most 60. E.g. 12 moves give Remaining 72, a first header of 60 and a
						// later header of 12.
						Remaining = FaderValuesOut.Count * 6;
						Length = Remaining > 60 ? 60 : Remaining;

						ConstructPacketHeader(packet: Packet, commandType: (byte)PanelDefs.PanelCommands.FaderLevel, sizeOrAddress: (ushort)Length);

						foreach (KeyValuePair<int, FaderValue> faderValue in FaderValuesOut)
						{
							// At each 64-byte boundary the stream grows by one block and gets its
							// own header.
							if (updatePacket.Position % 64 == 0)
							{
								Length = Remaining > 60 ? 60 : Remaining;

								updatePacket.SetLength(updatePacket.Length + 64);

								ConstructPacketHeader(packet: Packet, commandType: (byte)PanelDefs.PanelCommands.FaderLevel, sizeOrAddress: (ushort)Length);
							}

							Packet.Write((byte)faderValue.Key);
							Packet.Write((byte)faderValue.Value.Value);
							// The speed goes out in network (big-endian) byte order.
							Packet.Write(IPAddress.HostToNetworkOrder(faderValue.Value.Speed));

							Remaining -= 6;
						}

						// Cleared while still locked, so moves queued after this snapshot wait for
						// the next Pulse.
						FaderValuesOut.Clear();
					}

					WriteToPipe(updatePacket);
				}
			}
		}

		public override void			Pulse()
		{
			using (new CompressedCode())
			{
				// Queued moves go out before the base pulse work.
				SendOutUpdates();

				base.Pulse();
			}
		}
	}
}
