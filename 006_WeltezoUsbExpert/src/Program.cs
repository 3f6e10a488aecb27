using System;
using System.IO;
using System.Threading;
using Weltezo.General.ExceptionHandling;

namespace Weltezo.UsbExpert
{
    /// <summary>
    /// The USB panel service: starts the panel manager (publishers and USB bus) and the activity
    /// log, runs until Enter or Ctrl+C, then stops both.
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

            // Enter stops it; without a console (end of input) it runs until Ctrl+C or killed.
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
            Console.WriteLine("USB panel service running; Enter or Ctrl+C stops it.");
            stop.WaitOne();

            log.Stop();
            manager.Stop();
        }
    }
}
