using System;

namespace Weltezo.Branolia.UsbExpert
{
    /// <summary>
    /// Use for serializing the PanelInfo class, the read only ParameterInfo properties causes problems and just having them removed might cause issues elsewhere.
    /// </summary>
    [Serializable]
    public class PanelInfoSerializableWrapper
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PanelInfoSerializableWrapper"/> class.
        /// </summary>
        public PanelInfoSerializableWrapper()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PanelInfoSerializableWrapper"/> class.
        /// </summary>
        /// <param name="info">The info.</param>
        public PanelInfoSerializableWrapper(PanelInformation info)
        {
            // The casts assume the PanelInformation is really a UsbPanelItem; any other type
            // throws InvalidCastException.
            Id = ((UsbPanelItem)info).PanelId;
            DeviceId = ((UsbPanelItem)info).DeviceId;
            Index = info.Index;
            Name = info.Name;
            Description = info.Description;
            SoftwareVersion = info.SoftwareVersion;
            BootVersion = info.BootVersion;
            Status = (PanelState)info.Status;
            ChipRevision = info.ChipRevision;
            DmxPorts = info.DmxPorts;
            SerialNumber = info.SerialNumber;
            MACAddress = info.MACAddress;
        }

        /// <summary>
        /// Gets the panel info.
        /// </summary>
        /// <value>
        /// The panel info.
        /// </value>
        public PanelInformation PanelInfo
        {
            get
            {
                // Builds a new object each time it is read, so changes to the result aren't stored
                // back in this wrapper.
                PanelInformation ret = new PanelInformation();

                ((UsbPanelItem)ret).PanelId = this.Id;
                ((UsbPanelItem)ret).DeviceId = this.DeviceId;
                ret.Index = this.Index;
                ret.Name = this.Name;
                ret.Description = this.Description;
                ret.SoftwareVersion = this.SoftwareVersion;
                ret.BootVersion = this.BootVersion;
                ret.Status = (int)this.Status;
                ret.ChipRevision = this.ChipRevision;
                ret.DmxPorts = this.DmxPorts;
                ret.SerialNumber = this.SerialNumber;
                ret.MACAddress = this.MACAddress;

                return ret;
            }
        }

        /// <summary>
        /// Public get/set properties stand in for the read-only members so that the object can be
        /// serialized and then rebuilt through PanelInfo.
        /// </summary>
        public int Id { get; set; }
        public int DeviceId { get; set; }
        public int Index { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string SoftwareVersion { get; set; }
        public string BootVersion { get; set; }
        public PanelState Status { get; set; }
        public int ChipRevision { get; set; }
        public int DmxPorts { get; set; }
        public string SerialNumber { get; set; }
        public string MACAddress { get; set; }
    }
}
