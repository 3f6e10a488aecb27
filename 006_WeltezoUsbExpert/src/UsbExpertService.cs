using System;
using System.IO;
using System.ServiceProcess;

namespace Weltezo.UsbExpert
{
    /// <summary>
    /// The Windows service UsbExpertService, which the test console's Service menu starts and
    /// stops: the activity log and the panel manager (publishers and USB bus).
    /// </summary>
    internal class UsbExpertService : ServiceBase
    {
        private readonly BinaryLog log = new BinaryLog();
        private readonly PanelManager manager = new PanelManager();

        public UsbExpertService()
        {
            ServiceName = "UsbExpertService";
        }

        protected override void OnStart(string[] args)
        {
            // The log subscribes as soon as the publishers are open, before the USB bus attaches
            // the panels, so that it records the panels present at start.
            manager.Start(() => log.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Weltezo", "UsbExpertService")));
            Console.WriteLine("USB panel service running.");
        }

        protected override void OnStop()
        {
            log.Stop();
            manager.Stop();
        }
    }
}
