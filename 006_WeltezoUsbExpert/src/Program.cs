using System;
using System.IO;
using System.Threading;
using Weltezo.General.ExceptionHandling;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Weltezo.Tests")]

namespace Weltezo.UsbExpert
{
    /// <summary>
    /// The USB panel service: starts the panel manager (publishers and USB bus) and the activity
    /// log, runs until Ctrl+C, then stops both.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            ExceptionManager.Initialise();

            var manager = new PanelManager();
            manager.Start();

            var log = new BinaryLog();
            log.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Weltezo", "UsbExpertService"));

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            Console.WriteLine("USB panel service running; Ctrl+C stops it.");
            stop.WaitOne();

            log.Stop();
            manager.Stop();
        }
    }
}
