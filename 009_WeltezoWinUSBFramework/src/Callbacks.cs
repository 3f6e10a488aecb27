using System.IO;

namespace Weltezo.WinUSB.Framework
{
    /// <summary>Writes data to a pipe, on the panel's queue.</summary>
    public delegate void WritePipeCallback(IUsbPipe pipe, MemoryStream data);

    /// <summary>Writes data to the panel's isochronous (bulk out) pipe, on the panel's queue.</summary>
    public delegate void IsoChronousCallback(MemoryStream data);

    /// <summary>Processes data read from a pipe, on the panel's queue.</summary>
    public delegate void BackgroundWorkCallback(IUsbPipe pipe, MemoryStream data);
}
