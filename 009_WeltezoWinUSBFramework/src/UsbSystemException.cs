using System;

namespace Weltezo.WinUSB.Framework
{
    /// <summary>The USB system (driver or bus) cannot be used.</summary>
    public class UsbSystemException : Exception
    {
        public UsbSystemException(string message)
            : base(message)
        {
        }
    }
}
