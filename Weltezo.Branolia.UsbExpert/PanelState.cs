using System;
using System.Runtime.Serialization;

namespace Weltezo.Branolia.UsbExpert
{
    /// <summary>
    /// Status flags of a panel. The first seven have the values of the service's own panel state
    /// flags, so a panel's state passes over unchanged.
    /// </summary>
    [Flags]
    public enum PanelState
    {
        Normal = 0x00,
        Unattached = 0x01,
        Error = 0x02,
        NotResponding = 0x04,
        Reset = 0x08,
        BootMode = 0x10,
        IdError = 0x20,
        Warning = 0x40,
        Overheat = 0x80,
        /// <summary>
        /// Back to normal after a fault.
        /// </summary>
        FaultNormal = 0x100,
    }

    /// <summary>
    /// A status message about a panel. The constants are the PanelState bits that
    /// PanelInformation.Status is tested with.
    /// </summary>
    [DataContract]
    public class PanelStatus : UsbPanelItem
    {
        public const int Service = (int)PanelState.BootMode;
        public const int InBootMode = (int)PanelState.BootMode;
        public const int Fault = (int)PanelState.Error;
        public const int Warning = (int)PanelState.Warning;
        public const int Overheat = (int)PanelState.Overheat;

        public PanelStatus()
        {
        }

        public PanelStatus(PanelState state, string message)
        {
            State = state;
            Message = message;
        }

        /// <summary>
        /// Status of the panel on USB device deviceId, which the status carries as its PanelId
        /// and DeviceId; index is the panel's index (its ItemId).
        /// </summary>
        public PanelStatus(int deviceId, int index, string name, PanelState state, string message)
            : base(deviceId, index, deviceId)
        {
            PanelName = name;
            State = state;
            Message = message;
        }

        [DataMember]
        public string PanelName { get; set; }

        [DataMember]
        public PanelState State { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
