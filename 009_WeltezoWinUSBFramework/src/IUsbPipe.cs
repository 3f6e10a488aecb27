using System;

namespace Weltezo.WinUSB.Framework
{
    /// <summary>
    /// One endpoint of an opened USB device. An in pipe raises NewData for each transfer read
    /// while it is transferring; an out pipe sends what Write is given.
    /// </summary>
    public interface IUsbPipe : IDisposable
    {
        /// <summary>The endpoint address; bit 7 set is an IN endpoint (device to host).</summary>
        int EndpointId { get; }

        /// <summary>The number of bytes one read asks for.</summary>
        int BufferSize { get; set; }

        bool IsInUse();
        bool IsControlPipe();
        bool IsInterruptPipe();

        event NewDataHandler NewData;
        event EventHandler<PipeStatusEventArgs> PipeStatusChanged;

        void StartTransfer();
        void StopTransfer();

        /// <summary>Sends the first length bytes of data; a timeout of 0 waits forever.</summary>
        void Write(byte[] data, uint timeout, uint length);
    }
}
