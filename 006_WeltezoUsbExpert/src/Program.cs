using System.ServiceProcess;
using Weltezo.General.ExceptionHandling;

namespace Weltezo.UsbExpert
{
    /// <summary>
    /// The USB panel service's start: runs the Windows service UsbExpertService (under Mono in
    /// mono-service).
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            ExceptionManager.Initialise();
            ServiceBase.Run(new UsbExpertService());
        }
    }
}
