using System;
using System.Collections.Generic;

namespace Weltezo.WinUSB.Framework
{
    public class DeviceChangeEventArgs : EventArgs
    {
        public DeviceChangeEventArgs(UsbDevice usbDevice)
        {
            UsbDevice = usbDevice;
        }

        public UsbDevice UsbDevice { get; private set; }
    }

    /// <summary>
    /// Watches a USB bus and reports the devices it is asked for as they attach and detach.
    /// </summary>
    public abstract class UsbDeviceManager
    {
        public event EventHandler<DeviceChangeEventArgs> DeviceAttached;
        public event EventHandler<DeviceChangeEventArgs> DeviceDetached;

        /// <summary>
        /// Starts watching for the devices whose key, the product id in the low 16 bits and the
        /// interface number above them, is in devices; those already present attach now.
        /// </summary>
        public abstract void Start(IEnumerable<int> devices);
        public abstract void Stop();

        protected void OnDeviceAttached(UsbDevice device)
        {
            var handler = DeviceAttached;
            if (handler != null)
                handler(this, new DeviceChangeEventArgs(device));
        }

        protected void OnDeviceDetached(UsbDevice device)
        {
            var handler = DeviceDetached;
            if (handler != null)
                handler(this, new DeviceChangeEventArgs(device));
        }
    }
}
