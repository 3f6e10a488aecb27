using System;
using System.IO;

using Weltezo.UsbExpert.Panels;
using Weltezo.UsbExpert.AbstractPanels;

using Weltezo.Branolia.UsbExpert;

namespace Weltezo.UsbExpert.MessageFilters
{
    /// <summary>
    /// <para>Message filter for those panels that have lamp controls.</para>
    /// </summary>
    internal class LampMessageFilter : IMessageFilter, ILampControl
    {
        // The parent of the filter
        private PanelBase parent;
        
        public LampMessageFilter(PanelBase parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// Handle all messages received by the USB Pipe
        /// 
        /// If the method can handle the message, it will return true,
        /// otherwise it will return false.
        /// </summary>
        /// 
        /// <param name="header">The header detailing the decoded information received</param>
        /// <param name="data">A BinaryReader positioned after the information in the header</param>
        /// 
        /// <returns>'true' if the method handled the message type, 'false' otherwise</returns>
        public bool ProcessPacket(PanelDefs.PanelPacketHeader header, BinaryReader data)
        {
            // This filter only sends; it handles no incoming packet types.
            return false;
        }

        /// <summary>
        /// Control the intensity level of the lamp.
        /// Values outside the range 0.0 to 1.0 are ignored.
        /// </summary>
        /// 
        /// <param name="level">Control value</param>
        public void SetLampIntensity(float level)
        {
            if (level >= 0.0f && level <= 1.0f)
            {
                var memoryStream = new MemoryStream(64);
                var data = new BinaryWriter(memoryStream);

                // Level 0.0 to 1.0 maps to a 10-bit value 0 to 1023 sent high byte first; 1.0
                // gives 0x03 then 0xFF.
                int raw = (int)(level * 1023);
                // Command 81 with a two-byte body holding the 10-bit intensity.
                parent.ConstructPacketHeader(data, (byte)PanelDefs.PanelCommands.LampIntensity, (ushort)2);
                data.Write((Byte)(raw >> 8));
                data.Write((Byte)(raw));

                // Send to the relevant control pipe
                parent.WriteToPipe(memoryStream);
            }
        }
    }
}
