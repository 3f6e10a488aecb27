/*
 * Carries the protocol's TCP side: an instance either listens for incoming links or wraps one
 * connected socket. The listener thread checks for pending connections every 200 ms, wraps each
 * accepted socket, and asks the manager to attach it to the device with that remote address. Each
 * connected socket reads a 38-byte header, then a body whose length the header gives, re-arms the
 * next read and passes the completed message to the manager. SocketLock serializes the read
 * callback with Open, StartListening and Close.
 */
namespace Weltezo.AvoTalk
{
	using System;
    using System.Threading;
    using System.Net.Sockets;

    /// <summary>
    /// TCP link to another device, and the listener that accepts incoming links.
    /// </summary>
    internal class AvoTalkTCPSocket
    {
        //Variables
        private AvoTalkManager Manager;
        /// <summary>
        /// Set on open or listen and cleared on a zero-byte read, a failed read or Close;
        /// IsConnected reports it and OnMessage stops once it is false.
        /// </summary>
        private bool SocketOpen = false;
        private object SocketLock = new object();

        //TCP Client variables
	    private System.Net.Sockets.TcpListener listener;
        private Thread listenThread;
	    private System.Net.Sockets.Socket socket;
        /// <summary>
        /// Set only by Close; the listen thread polls it between accepts.
        /// </summary>
        private bool closing = false;

        //Constructor declarations
        public AvoTalkTCPSocket(AvoTalkManager manager)
        {
            Manager = manager;
        }

        /// <summary>
        /// Wraps a socket accepted by the listener. The one-second receive timeout applies to the
        /// blocking Receive calls that finish a header or body in OnMessage, and the first header
        /// read starts at once.
        /// </summary>
        public AvoTalkTCPSocket(AvoTalkManager manager, Socket socket)
        {
            Manager = manager;
            this.socket = socket;
            socket.ReceiveTimeout = 1000;
            socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendBuffer, 500000);
            byte[] newBuffer = new byte[38];
            socket.BeginReceive(newBuffer, 0, newBuffer.Length, System.Net.Sockets.SocketFlags.None, new AsyncCallback(OnMessage), new TcpState(null, null, newBuffer));
            SocketOpen = true;
        }

        public AvoTalkTCPSocket(AvoTalkManager manager, string IP, ushort port)
        {
            Manager = manager;
            Open(IP, port);
        }
        /// <summary>
        /// Does nothing if the socket is already open. Connect throws SocketException when the peer
        /// can't be reached, which ConnectOverTCP turns into false.
        /// </summary>
        internal void Open(string ipAddress, ushort remotePort)
        {
            lock (SocketLock)
            {
                if (!SocketOpen)
                {
                    SocketOpen = true;

                    socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                    System.Net.IPEndPoint hostEndpoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ipAddress), remotePort);
                    socket.Connect(hostEndpoint);
                    socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendBuffer, 500000);
                    socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveBuffer, 500000);
                    byte[] newBuffer = new byte[38];
                    socket.BeginReceive(newBuffer, 0, newBuffer.Length, System.Net.Sockets.SocketFlags.None, new AsyncCallback(OnMessage), new TcpState(null, null, newBuffer));
                }
            }
        }

        /// <summary>
        /// The async read may return part of the header, so the rest is read synchronously: 20
        /// bytes first means a further read of 18 at offset 20. A valid header gives PacketSize,
        /// and the body is read until exactly that many bytes arrive. A zero-byte read means the
        /// peer closed, and the read ends there.
        /// </summary>
        private void OnMessage(IAsyncResult Callback)
        {
            TcpState state = (TcpState)Callback.AsyncState;
            if (!SocketOpen)
            {
                return;
            }
            AvoTalkMessage newMessage;
            lock (SocketLock)
            {
                try
                {
                    int headerLength = socket.EndReceive(Callback);
                    if (headerLength == 0)
                    {
                        SocketOpen = false;
                        return;
                    }
                    while (headerLength < state.Buffer.Length)
                    {
                        int more = socket.Receive(state.Buffer, headerLength, state.Buffer.Length - headerLength, System.Net.Sockets.SocketFlags.None);
                        if (more == 0)
                        {
                            SocketOpen = false;
                            return;
                        }
                        headerLength += more;
                    }
                }
                catch (System.Net.Sockets.SocketException)
                {
                    if (!socket.Connected)
                    {
                        SocketOpen = false;
                        return;
                    }
                }
                catch (Exception)
                {
                }

                newMessage = new AvoTalkMessage(state.Buffer, (uint)state.Buffer.Length);

                if (newMessage.IsValid())
                {
                    state.Buffer = new byte[newMessage.PacketSize];
                    if (newMessage.PacketSize > 0)
                    {
                        try
                        {
                            int recLength = 0;
                            while (recLength != (int)newMessage.PacketSize)
                            {
                                int received = socket.Receive(state.Buffer, recLength, state.Buffer.Length - recLength, System.Net.Sockets.SocketFlags.None);
                                if (received == 0)
                                {
                                    SocketOpen = false;
                                    return;
                                }
                                recLength += received;
                            }

                        }
                        catch (System.Net.Sockets.SocketException)
                        {
                            SocketOpen = false;
                            return;
                        }
                        catch (System.TimeoutException)
                        {
                            SocketOpen = false;
                            return;
                        }
                        newMessage.ExtendPacket(state.Buffer, state.Buffer.Length, true);
                    }
                }
            } //critical section

            AvoTalkMessageEx newMessage2 = new AvoTalkMessageEx(newMessage);
            newMessage2.IPAddress = socket.RemoteEndPoint.ToString();

            // RemoteEndPoint prints as address:port, so splitting on ':' keeps the address part
            // for matching in the device table.
            string[] lookupIP = newMessage2.IPAddress.Split(':');

            newMessage2.IPAddress = lookupIP[0];
            // The next header read is armed before the manager handles this message, so the link
            // keeps reading while OnMessage runs.
            state.Buffer = new byte[38];
            try
            {
                socket.BeginReceive(state.Buffer, 0, state.Buffer.Length, System.Net.Sockets.SocketFlags.None, new AsyncCallback(OnMessage), state);
            }
            catch (System.Net.Sockets.SocketException)
            {
                if (!socket.Connected)
                {
                    SocketOpen = false;
                    return;
                }
            }
            Thread.Sleep(10);

            // Only a message that parsed as valid and complete reaches the manager.
            if (newMessage.IsComplete() && newMessage.IsValid())
            {
                Manager.OnMessage(newMessage2);
            }
        }

        /// <summary>
        /// Stamps packet index 1 and the next value of the manager's counter, then sends header and
        /// body in one buffer: a 10-byte body gives 48 bytes, header at 0 and body at 38. It
        /// returns true in every case; send failures surface as exceptions.
        /// </summary>
        internal bool SendMessage(AvoTalkMessageEx message)
        {
            message.PacketIndex = 1;
            message.Index = Manager.NextMessageIndex;

            byte[] buffer = new byte[38 + message.PacketSize];
            message.Header.ToByteArray().CopyTo(buffer, 0);
            message.PacketData.CopyTo(buffer, 38);

            socket.Send(buffer);

            Thread.Sleep(10);

            return true;
        }


        /// <summary>
        /// Binding to port 0 lets the system pick a free port, which is read back and stored in
        /// AvoTalkLib.AvoTalkTCPPort.
        /// </summary>
        public bool StartListening()
        {
            lock (SocketLock)
            {
                try
                {
                    //Use .NET TCP stack and Thread based reads

                    System.Net.IPEndPoint localEp = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                    this.listener = new TcpListener(localEp);
                    this.listener.Start();
                    localEp = (System.Net.IPEndPoint)listener.Server.LocalEndPoint;
                    AvoTalkLib.AvoTalkTCPPort = (ushort)localEp.Port;

                    ThreadStart myThreadDelegate = new ThreadStart(ListenForNewDevices);

                    this.listenThread = new System.Threading.Thread(myThreadDelegate);
                    this.listenThread.Name = "AvoTalk TCP listen thread";
                    this.listenThread.Start();

                    SocketOpen = true;
                    return true;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    throw;
                }
            }
        }
        /// <summary>
        /// Pending is polled instead of blocking in AcceptSocket, so the closing flag is noticed
        /// within one 200 ms sleep and Close's Join can return.
        /// </summary>
        private void ListenForNewDevices()
        {
            while (true)
            {
                if (closing == true)
                {
                    return;
                }
                if (this.listener.Pending())
                {
                    Socket socket = this.listener.AcceptSocket();

                    AvoTalkTCPSocket avoSocket = new AvoTalkTCPSocket(Manager, socket);

                    System.Net.IPEndPoint endPoint = (System.Net.IPEndPoint)socket.RemoteEndPoint;
                    Manager.AddTcpSocketToDevice(avoSocket, endPoint.Address.ToString());
                }
                Thread.Sleep(200);
            }
        }

        public bool IsConnected()
        {
            return SocketOpen;
        }

        /// <summary>
        /// Joins the listen thread before stopping the listener, so the thread is not using the
        /// listener while it stops; the join waits up to one 200 ms sleep.
        /// </summary>
        public void Close()
        {
            lock (SocketLock)
            {
                SocketOpen = false;
                this.closing = true;
                if (this.listenThread != null)
                {
                    this.listenThread.Join();
                }
                if (this.listener != null)
                {
                    this.listener.Stop();
                }
                if (this.socket != null)
                {
                    this.socket.Close();
                }
            }
        }
    }

    /// <summary>
    /// Carries the receive buffer from BeginReceive to its callback; OnMessage swaps in a new
    /// buffer for the body and again for the next header.
    /// </summary>
    internal class TcpState
    {
        private TcpClient server;
	    private NetworkStream stream;
	    private byte[] buffer;

        internal TcpClient Server
	    {
		    get
		    {
			    return server;
		    }
		    set
		    {
			    server = value;
		    }
	    }
	
	    public NetworkStream Stream
	    {
		    get
		    {
			    return stream;
		    }
		    set
		    {
			    stream = value;
		    }
	    }

	    public byte[] Buffer
	    {
		    get
		    {
			    return buffer;
		    }
		    set
		    {
			    buffer = value;
		    }
	    }

        internal TcpState(TcpClient server, NetworkStream stream, byte[] buffer)
	    {
            this.Server = server;
            this.Stream = stream;
            this.Buffer = buffer;
	    }
    }
}
