// Stand-in for a USB device as WinUSB enumerates it: one attachment of a simulated panel (see
// WinUsbManager.cs). A panel that resets or switches to its boot loader attaches as a new device.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Weltezo.WinUSB.Framework;

namespace Weltezo.WinUSB
{
    internal class SimulatedDevice : UsbDevice
    {
        private readonly SimulatedPanel panel;
        private readonly List<SimulatedPipe> pipes;

        public SimulatedDevice(SimulatedPanel panel, ushort productId, byte interfaceNumber, ushort revisionNumber, bool bootMode, IEnumerable<int> endpoints, ICollection<int> interruptEndpoints)
        {
            this.panel = panel;
            ProductId = productId;
            InterfaceNumber = interfaceNumber;
            RevisionNumber = revisionNumber;
            Description = panel.Name;
            BootMode = bootMode;
            pipes = endpoints.Select(e => new SimulatedPipe(this, e, interruptEndpoints.Contains(e))).ToList();
        }

        public bool BootMode { get; private set; }
        public bool Gone { get; private set; }
        public int Key { get { return ProductId + (InterfaceNumber << 16); } }

        public override IEnumerable<IUsbPipe> Pipes { get { return pipes; } }

        public override void Open()
        {
            panel.Print("opened as product 0x{0:X4} interface {1}{2}", ProductId, InterfaceNumber, BootMode ? " (boot loader)" : "");
        }

        public override bool Reset()
        {
            return panel.Reset(this);
        }

        public override bool Suspend()
        {
            return panel.Suspend(this);
        }

        internal void Written(SimulatedPipe pipe, byte[] data, int length)
        {
            if (Gone)
                throw new IOException("The device is no longer attached");
            panel.Written(this, pipe, data, length);
        }

        /// <summary>
        /// The in pipe the host reads the answer to a write on the given out pipe from: the one of
        /// the same endpoint number, or else the first the host reads.
        /// </summary>
        internal SimulatedPipe InPipe(int endpointNumber)
        {
            return pipes.FirstOrDefault(p => p.IsIn && p.IsInUse() && (p.EndpointId & 0x7F) == endpointNumber)
                ?? pipes.FirstOrDefault(p => p.IsIn && p.IsInUse());
        }

        internal void Unplug()
        {
            Gone = true;
            foreach (var pipe in pipes)
                pipe.Fail("The device has been detached");
        }
    }
}
