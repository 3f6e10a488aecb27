using System.Runtime.Serialization;

namespace Weltezo.Branolia.UsbExpert.Dmx
{
    /// <summary>
    /// DMX (or RDM) bytes of one port (ItemId) starting at StartAddress.
    /// </summary>
    [DataContract]
    public class DmxData : UsbPanelItem
    {
        public DmxData()
        {
        }

        public DmxData(int panelId, int port, int startAddress, byte[] data, double timeStamp)
            : base(panelId, port)
        {
            StartAddress = startAddress;
            Data = data;
            TimeStamp = timeStamp;
        }

        [DataMember]
        public int StartAddress { get; set; }

        [DataMember]
        public byte[] Data { get; set; }
    }

    public enum PortDirections
    {
        Input,
        Output,
    }

    /// <summary>
    /// One DMX port (ItemId, 1-based) of a panel.
    /// </summary>
    [DataContract]
    public class DmxPortInformation : UsbPanelItem
    {
        [DataMember]
        public PortDirections Direction { get; set; }

        public override string ToString()
        {
            return string.Format("Port {0} ({1})", ItemId, Direction);
        }
    }

    /// <summary>
    /// An RDM device found on a port (ItemId).
    /// </summary>
    [DataContract]
    public class RdmDeviceValue : UsbPanelItem
    {
        [DataMember]
        public ushort RdmDeviceManufacturer { get; set; }

        [DataMember]
        public uint RdmDeviceId { get; set; }
    }

    /// <summary>
    /// How a port's output is made from the streams sent to it.
    /// </summary>
    public enum DmxMergeMethod
    {
        /// <summary>Each block is written straight through.</summary>
        None,
        /// <summary>The active stream of highest priority wins.</summary>
        Highest,
        /// <summary>Latest change wins per channel.</summary>
        Ltp,
        /// <summary>Highest level wins per channel.</summary>
        HtpAscending,
    }
}
