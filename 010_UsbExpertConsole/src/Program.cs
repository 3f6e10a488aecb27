using System;
using System.Windows.Forms;

namespace UsbExpertConsole
{
    /// <summary>
    /// Starts the console window; the window reads the command line itself.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new UsbConsoleMain());
        }
    }
}
