/*
 * Describes a DMX output panel and builds its raw DMX packets, sized for a 64-byte OUT bulk
 * endpoint. Besides the name and type code, it fixes its endpoint addresses, reports four DMX
 * ports, has no hardware lock, and returns -1 for the RDM and synchronisation endpoints.
 * ConstructDmxPacket writes one chunk of at most 59 data bytes and returns the offset where the
 * next chunk starts, so a caller can loop until the whole range is sent.
 */
using System.IO;
using System.Runtime.CompilerServices;
namespace Weltezo.UsbExpert.Panels
{
    using Weltezo.UsbExpert.MessageFilters;

    internal class QuartzDmxPanelUsb : DmxPanelUsb
    {
        public const ushort PanelPid = 0x0294;
        public const uint InterfaceNumber = 2;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public QuartzDmxPanelUsb()
          : base()
        {
            Name = "Quartz DMX";
            HardwareLock = null;
        }

        public override int PanelType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return 0x99; }
        }

        public override int PanelIndex
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return base.PanelIndex + 1; }
        }

        public override int InEndpoint
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return 0x84; }
        }

        public override int OutEndpoint
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return 0x04; }
        }

        public override int InEndpointBulk
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return 0x81; }
        }

        public override int OutEndpointBulk
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return 0x01; }
        }

        /// <summary>
        /// The RDM and synchronisation endpoints all return -1, giving this panel no address for
        /// them.
        /// </summary>
        public override int InEndpointRdm
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return -1; }
        }

        public override int OutEndpointRdm
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return -1; }
        }

        public override int InEndpointSynchonization
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return -1; }
        }

        public override int OutEndpointSynchonization
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return -1; }
        }

        /// <summary>
        /// Four ports; ConstructDmxPacket gives PortId 1 to 4 separate 513-address blocks.
        /// </summary>
        public override int DmxPorts
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return 4; }
        }

        // Ints in hexadecimals for debugging
        public override int ChipConfigurationChecksum { [MethodImpl(MethodImplOptions.NoInlining)] get { return 0xB1F; } }

        public override int ChipConfigurationLength { [MethodImpl(MethodImplOptions.NoInlining)] get { return 0x10; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override int ConstructDmxPacket(int PortId, int StartOffset, int EndOffset, byte[] Data, BinaryWriter Packet)
        {
            // Message has to be 64 bytes as the OUT bulk endpoint is 64 bytes
            // We include 5 bytes of Message header data so payload is remaining 59 bytes
            int Length = EndOffset - StartOffset + 1;

            // The data needs truncating to a 59 byte data payload
            if (Length > 59)
            {
                // Longer ranges are split: only the first 59 bytes go into this packet, and the
                // return value tells the caller where to resume.
                Length = 59;
            }

            // Address is StartOffset + 1 + (PortId - 1) * 513, with PortId counted from 1; for
            // example PortId 2 and StartOffset 10 give 10 + 1 + 513 = 524.
            ConstructPacketHeader(Packet, (byte)PanelDefs.PanelCommands.HostRawDmxPacket, (ushort)(StartOffset + 1 + (PortId - 1) * 513));

            // Length is at most 59 here, so the byte cast cannot overflow; EndOffset is expected
            // to be at least StartOffset, otherwise Length is zero or less.
            Packet.Write((byte)Length);

            // Followed by the data
            Packet.Write(Data, StartOffset, Length);

            // Zero padding keeps the payload at 59 bytes; Length 41 adds 18 zero bytes. The
            // 60-byte buffer is larger than the most ever written, which is 59 when Length is 0.
            if (Length < 59)
            {
                byte[] padBuffer = new byte[60];

                // Pad out remainder of packet to 64 bytes with zero data
                Packet.Write(padBuffer, 0, 59 - Length);
            }

            // Next start offset: for StartOffset 0 and EndOffset 99, the first call sends 59 bytes
            // and returns 59, and the second sends 41 and returns 100, one past EndOffset.
            return StartOffset + Length;
        }
    }
}
