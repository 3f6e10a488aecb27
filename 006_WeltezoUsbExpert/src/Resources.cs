/*
 * Gives fixed English message texts for the boot loader panels, each through a read-only static
 * property that returns a literal.
 */
namespace Weltezo.UsbExpert
{
    /// <summary>
    /// Messages of the boot loader panels.
    /// </summary>
    internal static class Resources
    {
        internal static string Version
        {
            get { return "Boot loader and software versions read"; }
        }

        /// <summary>
        /// The 59-byte limit appears only in this text. Nothing in this class checks a packet's
        /// length.
        /// </summary>
        internal static string Boot_Send_c0
        {
            get { return "Boot loader packet data is longer than 59 bytes"; }
        }

        internal static string Boot_ProgramFlash_c_0
        {
            get { return "Program address is outside the panel's memory"; }
        }

        internal static string Boot_ProgramFlash_c_1
        {
            get { return "Programming the panel's flash memory failed"; }
        }

        internal static string Boot_ProgramEEPROM_c_1
        {
            get { return "Programming the panel's EEPROM failed"; }
        }
    }
}
