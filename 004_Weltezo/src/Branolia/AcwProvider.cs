using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace Weltezo.Branolia
{
    /// <summary>
    /// Connects to services that programs on this machine publish over a .NET remoting IPC
    /// channel. NetworkName is the name of the publishing program's IPC port; a service is found
    /// at ipc://NetworkName/serviceName.
    /// </summary>
    public class AcwProvider
    {
        private static object channelLock = new object();
        private static IpcClientChannel clientChannel;

        public string NetworkName { get; set; }

        /// <summary>
        /// The IPC channel only reaches this machine, so host is not part of the address. The
        /// service is called once before it is handed back through service; when it cannot be
        /// reached, service is left as it was.
        /// </summary>
        public void ConnectToLocalService(string host, string serviceName, Type serviceType, ref AcwService service)
        {
            lock (channelLock)
            {
                if (clientChannel == null)
                {
                    clientChannel = new IpcClientChannel();
                    ChannelServices.RegisterChannel(clientChannel, false);
                }
            }

            AcwService connected = (AcwService)Activator.GetObject(serviceType, string.Format("ipc://{0}/{1}", NetworkName, serviceName));

            try
            {
                connected.GetLifetimeService();
                service = connected;
            }
            catch (RemotingException ex)
            {
                Console.WriteLine("AcwProvider: {0} not reached: {1}", serviceName, ex.Message);
            }
        }
    }
}
