using System.Collections.Generic;

namespace Weltezo.WinUSB.Framework
{
    /// <summary>
    /// One interface of a USB device on the bus, as the device manager reports it. The same
    /// object is handed over when the device attaches and when it detaches.
    /// </summary>
    public abstract class UsbDevice
    {
        public ushort ProductId { get; protected set; }
        public byte InterfaceNumber { get; protected set; }
        /// <summary>The device release number (bcdDevice).</summary>
        public ushort RevisionNumber { get; protected set; }
        public string Description { get; protected set; }

        /// <summary>The pipes of the interface, valid once the device is open.</summary>
        public abstract IEnumerable<IUsbPipe> Pipes { get; }

        public abstract void Open();
        public abstract bool Reset();
        public abstract bool Suspend();
    }
}
