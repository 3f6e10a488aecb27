using System;
using System.IO;
using System.Net;
using System.Threading;
using Weltezo.Branolia.UsbExpert;

namespace Weltezo.UsbExpert
{
    /// <summary>
    /// Represents a panel that can transfer EDID data.
    /// </summary>
    abstract class EdidPanel : Panels.PanelBase
    {        
        /// <summary>
        /// Roles supported by the panel.
        /// </summary>
        public override PanelRoles Roles
        { get { return PanelRoles.Streamable | PanelRoles.Software ; } }

        /// <summary>
        /// Buffer that is allocated once
        /// </summary>
        private MemoryStream data = new MemoryStream(256); 

        /// <summary>
        /// Writes the EDID data to the panel.
        /// </summary>
        /// <param name="edidId">The edid id.</param>
        /// <param name="data">The data.</param>
        public void UploadEdid(int edidId, byte[] data)
        {   
            // Sends 32-byte chunks. The last chunk still asks for 32 bytes, so the data length
            // needs to be a multiple of 32 or SendEdidData's write overruns the array.
            for(int offset = 0;offset < data.Length;offset+=32)
            {
                SendEdidData((byte)edidId, data, offset, 32);
            }

            // The burn command is sent only after every chunk has been written.
            SendEdidCommand(PanelDefs.EdidCommand.BurnUser, (byte)edidId);
        }

        /// <summary>
        /// Writer Reset Event
        /// </summary>
        private AutoResetEvent waitForResponse = new AutoResetEvent(false);

        /// <summary>
        /// Reader Reset Event
        /// </summary>
        private ManualResetEvent waitForLast = new ManualResetEvent(false);

        /// <summary>
        /// Downloads the internal EDID.
        /// </summary>
        /// <param name="edidId">The edid id.</param>
        /// <returns></returns>
        public byte[] DownloadInternalEdid(int edidId)
        {
            // Serialises downloads so that only one read fills the shared buffer at a time.
            lock (data)
            {
                data.Seek(0, SeekOrigin.Begin);
                data.SetLength(0);

                // Reset before the command is sent, so a signal left over from an earlier read
                // can't end this wait early.
                waitForLast.Reset();

                SendEdidCommand(PanelDefs.EdidCommand.ReadInternal, (byte)edidId);

                // Returns null if the last block doesn't arrive within 500 ms.
                if (waitForLast.WaitOne(500))
                {
                    return data.ToArray();
                }
                
            }

            return null;
        }

        /// <summary>
        /// Downloads the external EDID.
        /// </summary>
        /// <param name="edidId">The edid id.</param>
        /// <returns></returns>
        public byte[] DownloadExternalEdid(int edidId)
        {
            lock (data)
            {
                data.Seek(0, SeekOrigin.Begin);
                data.SetLength(0);

                waitForLast.Reset();
                SendEdidCommand(PanelDefs.EdidCommand.ReadExternal, (byte)edidId);

                if (waitForLast.WaitOne(500))
                {
                    return data.ToArray();
                }
            }

            return null;
        }

        /// <summary>
        /// Sends a command to the panel.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="data">The data.</param>
        public void SendEdidCommand(PanelDefs.EdidCommand command, byte data)
        {
            SendEdidCommand(command, new byte[] { data });
        }

        /// <summary>
        /// Sends a command to the panel.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="data">The data.</param>
        public void SendEdidCommand(PanelDefs.EdidCommand command, byte[] data)
        {
            var ms = new MemoryStream(64);
            var binaryWriter = new BinaryWriter(ms);

            binaryWriter.Write((byte)this._PanelId);
            binaryWriter.Write((byte)PanelDefs.PanelCommands.EdidData);
            binaryWriter.Write((byte)command);
            binaryWriter.Write(data);

            // Reset before writing, so the wait below is ended only by a reply to this command or
            // by the timeout. The timeout result is ignored.
            waitForResponse.Reset();

            WriteToPipe(ms);

            waitForResponse.WaitOne(500);
        }

        /// <summary>
        /// Sends a command to the panel.
        /// </summary>
        /// <param name="edidId">The edid id.</param>
        /// <param name="data">The data.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="length">The length.</param>
        public void SendEdidData(byte edidId,byte[] data, int offset, int length)
        {
            var ms = new MemoryStream(64);
            var binaryWriter = new BinaryWriter(ms);

            binaryWriter.Write((byte)this._PanelId);
            binaryWriter.Write((byte)PanelDefs.PanelCommands.EdidData);
            binaryWriter.Write((byte)PanelDefs.EdidCommand.Data);
            binaryWriter.Write(edidId);
            // Offset and length are sent as big-endian 16-bit values.
            binaryWriter.Write(IPAddress.HostToNetworkOrder((short)offset));
            binaryWriter.Write(IPAddress.HostToNetworkOrder((short)length));
            binaryWriter.Write(data,offset,length);

            WriteToPipe(ms);
        }
        
        /// <summary>
        /// Processes a panel data packet.
        /// </summary>
        /// <param name="Header">The packet header.</param>
        /// <param name="data">The data binary reader.</param>
        protected override void ProcessPacket(PanelDefs.PanelPacketHeader Header, BinaryReader data)
        {
            PanelDefs.PanelCommands command = (PanelDefs.PanelCommands)Header.CommandType;

            switch (command)
            {
                case PanelDefs.PanelCommands.EdidData:
                    // The EDID sub-command is carried in the high byte of the header's PacketSize
                    // field.
                    ProcessEdidData((PanelDefs.EdidCommand)(Header.PacketSize >> 8), data);
                    break;
                default:
                    base.ProcessPacket(Header, data);
                    break;
            }
        }

        /// <summary>
        /// Processes the EDID data.
        /// </summary>
        /// <param name="edidCommand">The edid command.</param>
        /// <param name="data">The data.</param>
        protected void ProcessEdidData(PanelDefs.EdidCommand edidCommand, BinaryReader data)
        {
            try
            {

                var offset = IPAddress.NetworkToHostOrder(data.ReadInt16());
                var length = IPAddress.NetworkToHostOrder(data.ReadInt16());

                

                switch (edidCommand)
                {
                    case PanelDefs.EdidCommand.Internal:
                    case PanelDefs.EdidCommand.External:
                       
                        try
                        {
                            BinaryWriter binaryWriter = new BinaryWriter(this.data);

                            binaryWriter.Write(data.ReadBytes(length));

                            // Reading is finished once the data received reaches the end of the
                            // 256-byte EDID block.
                            if ((offset + length) >= 256) waitForLast.Set();

                        }
                        catch(EndOfStreamException)
                        {
                            // A short packet also ends the read, so the waiting download returns
                            // whatever has been collected.
                            waitForLast.Set();
                            
                        }
                        break;
                }

            }
            finally
            {
                // Always releases a sender waiting in SendEdidCommand, even if reading the packet
                // fails.
                waitForResponse.Set();
            }


        }
    }
}
