// STAND-IN for the TCP port sharing that .NET's WCF gives on Windows: there, every service host of
// the USB service listens on net.tcp://localhost:818/Acw… at once. Mono's net.tcp transport opens
// one listener per host and cannot share a port. Registered as a service behaviour in the service's
// app.config (<sharedTcpPort listenPort="…"/>), this moves each host's listener to a port of its own
// on this machine and forwards every connection made to the shared port by the address (the "via")
// that the client names at the start of the net.tcp session, so the addresses stay as written.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.Text;
using System.Threading;

namespace Weltezo.Stubs.TcpPortSharing
{
    public class SharedTcpPortElement : BehaviorExtensionElement
    {
        [ConfigurationProperty("listenPort", IsRequired = true)]
        public int ListenPort
        {
            get { return (int)base["listenPort"]; }
            set { base["listenPort"] = value; }
        }

        public override Type BehaviorType
        {
            get { return typeof(SharedTcpPortBehavior); }
        }

        protected override object CreateBehavior()
        {
            return new SharedTcpPortBehavior(ListenPort);
        }
    }

    public class SharedTcpPortBehavior : IServiceBehavior
    {
        private readonly int listenPort;

        public SharedTcpPortBehavior(int listenPort)
        {
            this.listenPort = listenPort;
        }

        public void Validate(ServiceDescription description, ServiceHostBase host)
        {
            foreach (ServiceEndpoint endpoint in description.Endpoints)
            {
                Uri address = endpoint.Address.Uri;
                if (address.Scheme != Uri.UriSchemeNetTcp || address.Port == listenPort)
                {
                    continue;
                }
                UriBuilder listen = new UriBuilder(address);
                listen.Port = listenPort;
                endpoint.ListenUri = listen.Uri;
                SharedPortForwarder.Route(address.Port, address.AbsolutePath, listenPort);
            }
        }

        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
        {
        }
    }

    internal static class SharedPortForwarder
    {
        private static readonly Dictionary<string, int> routes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<int, TcpListener> listeners = new Dictionary<int, TcpListener>();

        public static void Route(int sharedPort, string path, int listenPort)
        {
            lock (routes)
            {
                routes[path] = listenPort;
                if (!listeners.ContainsKey(sharedPort))
                {
                    TcpListener listener = new TcpListener(IPAddress.Any, sharedPort);
                    // A restarted service listens again at once, while the connections of the last
                    // one are still closing (as on Windows).
                    listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    listener.Start();
                    listeners[sharedPort] = listener;
                    new Thread(() => Accept(listener)) { IsBackground = true, Name = "Shared TCP port " + sharedPort }.Start();
                }
            }
        }

        private static void Accept(TcpListener listener)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() =>
                {
                    try
                    {
                        Forward(client);
                    }
                    catch (IOException)
                    {
                    }
                    catch (SocketException)
                    {
                    }
                }) { IsBackground = true }.Start();
            }
        }

        // The session starts with the version (00 major minor), mode (01 mode) and via (02 length uri)
        // records; the length is a 7-bit variable-length number. The encoding (03 encoding) record
        // and the preamble end (0C) follow, and the client then waits for the service's answer.
        private static void Forward(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                MemoryStream preamble = new MemoryStream();
                int length = 0;
                for (int i = 0; i < 6; i++)
                {
                    preamble.WriteByte(ReadByte(stream));
                }
                for (int shift = 0; ; shift += 7)
                {
                    byte part = ReadByte(stream);
                    preamble.WriteByte(part);
                    length |= (part & 0x7F) << shift;
                    if ((part & 0x80) == 0)
                    {
                        break;
                    }
                }
                byte[] via = new byte[length];
                for (int read = 0; read < length; )
                {
                    int count = stream.Read(via, read, length - read);
                    if (count <= 0)
                    {
                        return;
                    }
                    read += count;
                }
                preamble.Write(via, 0, length);
                for (byte record = ReadByte(stream); ; record = ReadByte(stream))
                {
                    preamble.WriteByte(record);
                    if (record == 0x0C)
                    {
                        break;
                    }
                    if (record == 0x03)
                    {
                        preamble.WriteByte(ReadByte(stream));
                    }
                }

                int target;
                lock (routes)
                {
                    if (!routes.TryGetValue(new Uri(Encoding.UTF8.GetString(via)).AbsolutePath, out target))
                    {
                        return;
                    }
                }
                // Mono's net.tcp listener now and then loses a connection that comes while a
                // session of the same host is closing, and never answers it: the preamble is then
                // sent again on a new connection.
                TcpClient service = Connect(target, preamble);
                for (int attempt = 1; attempt < 3 && !service.Client.Poll(5000000, SelectMode.SelectRead); attempt++)
                {
                    service.Close();
                    service = Connect(target, preamble);
                }
                using (service)
                {
                    NetworkStream serviceStream = service.GetStream();
                    Thread up = new Thread(() => Copy(stream, serviceStream, service)) { IsBackground = true };
                    up.Start();
                    Copy(serviceStream, stream, client);
                    up.Join();
                }
            }
        }

        private static TcpClient Connect(int port, MemoryStream preamble)
        {
            TcpClient service = new TcpClient();
            service.Connect(IPAddress.Loopback, port);
            service.GetStream().Write(preamble.ToArray(), 0, (int)preamble.Length);
            return service;
        }

        private static byte ReadByte(Stream stream)
        {
            int value = stream.ReadByte();
            if (value < 0)
            {
                throw new EndOfStreamException();
            }
            return (byte)value;
        }

        private static void Copy(Stream from, Stream to, TcpClient toClient)
        {
            try
            {
                from.CopyTo(to);
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            try
            {
                toClient.Client.Shutdown(SocketShutdown.Send);
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
