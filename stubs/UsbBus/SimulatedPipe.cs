// Stand-in for a WinUSB pipe: one endpoint of a simulated panel on the stand-in USB bus (see
// WinUsbManager.cs). What the host writes goes to the panel; what the panel sends is read back
// on the in pipe's own thread while the pipe transfers.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Weltezo.WinUSB.Framework;

namespace Weltezo.WinUSB
{
    internal class SimulatedPipe : IUsbPipe
    {
        private readonly SimulatedDevice device;
        private readonly bool interrupt;
        private readonly BlockingCollection<byte[]> transfers = new BlockingCollection<byte[]>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private volatile bool transferring;

        public SimulatedPipe(SimulatedDevice device, int endpointId, bool interrupt)
        {
            this.device = device;
            this.interrupt = interrupt;
            EndpointId = endpointId;
            BufferSize = 64;
        }

        public int EndpointId { get; private set; }
        public int BufferSize { get; set; }
        public bool IsIn { get { return (EndpointId & 0x80) != 0; } }

        public bool IsInUse() { return transferring; }
        public bool IsControlPipe() { return (EndpointId & 0x7F) == 0; }
        public bool IsInterruptPipe() { return interrupt; }

        public event NewDataHandler NewData;
        public event EventHandler<PipeStatusEventArgs> PipeStatusChanged;

        public void StartTransfer()
        {
            lock (transfers)
            {
                if (transferring)
                    return;
                transferring = true;
                if (IsIn)
                    new Thread(Read) { IsBackground = true, Name = "UsbBus pipe " + EndpointId.ToString("X2") }.Start();
            }
        }

        public void StopTransfer()
        {
            transferring = false;
        }

        public void Dispose()
        {
            StopTransfer();
        }

        public void Write(byte[] data, uint timeout, uint length)
        {
            device.Written(this, data, (int)length);
        }

        /// <summary>Queues a transfer from the panel to the host.</summary>
        internal void Send(byte[] data)
        {
            transfers.Add(data);
        }

        /// <summary>The device is gone: a transfer in progress fails.</summary>
        internal void Fail(string reason)
        {
            if (transferring)
            {
                transferring = false;
                var handler = PipeStatusChanged;
                if (handler != null)
                    handler(this, new PipeStatusEventArgs(new IOException(reason)));
            }
        }

        private void Read()
        {
            while (transferring)
            {
                byte[] data;
                if (!transfers.TryTake(out data, 100))
                    continue;
                // One read returns at most BufferSize bytes.
                for (int offset = 0; offset < data.Length && transferring; offset += BufferSize)
                {
                    var read = new byte[Math.Min(BufferSize, data.Length - offset)];
                    Array.Copy(data, offset, read, 0, read.Length);
                    var handler = NewData;
                    if (handler != null)
                        handler(this, UsbStatusCodes.USBD_STATUS_SUCCESS, read, (uint)read.Length, clock.Elapsed);
                }
            }
        }
    }
}
