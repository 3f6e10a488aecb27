/*
 * Carries one panel's identity, capabilities, firmware and network details as a data contract
 * between the service and clients. The three network addresses are serialised as strings in
 * private fields and exposed as IPAddress properties that convert on each access.
 */
using System.Net;
using System.Runtime.Serialization;

namespace Weltezo.Branolia.UsbExpert
{
    /// <summary>
    /// What the service knows of one attached panel.
    /// </summary>
    [DataContract]
    public class PanelInformation : UsbPanelItem
    {
        /// <summary>
        /// These are strings rather than IPAddress values so the addresses serialise as data
        /// members; null means no address.
        /// </summary>
        [DataMember] private string ipAddress;
        [DataMember] private string subnetMask;
        [DataMember] private string gatewayAddress;

        [DataMember]
        public int ProductId { get; set; }

        [DataMember]
        public int Index { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public PanelRoles Roles { get; set; }

        /// <summary>
        /// PanelState bits; test them with the PanelStatus constants.
        /// </summary>
        [DataMember]
        public int Status { get; set; }

        [DataMember]
        public int RevisionNumber { get; set; }

        [DataMember]
        public string SoftwareVersion { get; set; }

        [DataMember]
        public string BootVersion { get; set; }

        [DataMember]
        public int ChipRevision { get; set; }

        [DataMember]
        public int DmxPorts { get; set; }

        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public string MACAddress { get; set; }

        [DataMember]
        public bool HasIpAddress { get; set; }

        /// <summary>
        /// Each get parses the stored string into a new IPAddress, so a stored string that is not
        /// an address raises IPAddress.Parse's FormatException here. Setting null stores null.
        /// </summary>
        public IPAddress IpAddress
        {
            get { return ipAddress == null ? null : IPAddress.Parse(ipAddress); }
            set { ipAddress = value == null ? null : value.ToString(); }
        }

        public IPAddress SubnetMask
        {
            get { return subnetMask == null ? null : IPAddress.Parse(subnetMask); }
            set { subnetMask = value == null ? null : value.ToString(); }
        }

        public IPAddress GatewayAddress
        {
            get { return gatewayAddress == null ? null : IPAddress.Parse(gatewayAddress); }
            set { gatewayAddress = value == null ? null : value.ToString(); }
        }

        [DataMember]
        public int CANBusDevices { get; set; }

        [DataMember]
        public int Temperature { get; set; }

        [DataMember]
        public int FanSpeed { get; set; }

        /// <summary>
        /// Shows the name followed by the index, so two panels with the same name still read
        /// differently when their indices differ.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} {1}", Name, Index);
        }
    }
}
