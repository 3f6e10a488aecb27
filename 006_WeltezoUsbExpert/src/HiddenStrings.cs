using System;

namespace Weltezo.UsbExpert
{
    /// <summary>
    /// Hidden string ids: the text of an id is the id itself, written as a number. No string is
    /// decoded.
    /// </summary>
    internal static class HiddenStrings
    {
        public static string AGT7PZUW(this int id)
        {
            return id.ToString();
        }
    }

    /// <summary>
    /// Marks a block of code; does nothing.
    /// </summary>
    internal sealed class CompressedCode : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
