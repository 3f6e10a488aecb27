using System;

namespace Weltezo.WinUSB.Framework
{
    /// <summary>A pipe's transfer has failed; Exception tells why.</summary>
    public class PipeStatusEventArgs : EventArgs
    {
        public PipeStatusEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}
