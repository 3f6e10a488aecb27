/*
 * Runs the local device on an AvoTalk network: it announces itself, learns peers into a device
 * table, and routes outgoing messages over UDP broadcast, multicast or a per-device TCP link.
 * SetupManager opens the TCP listener and the UDP and multicast sockets, then starts a thread that
 * sends a poll announcement about every six seconds until Close signals it. Sockets deliver
 * incoming messages to OnMessage, which updates the table on discovery and disconnect, and queues
 * all other messages and raises NewMessage. Send queues an addressed message and raises
 * NewSendMessage, whose handler dequeues and transmits it; NetworkManager hands new devices and
 * routed messages to registered modules.
 */
namespace Weltezo.AvoTalk
{
	using System;
	using System.IO;
	using System.Threading;
	using System.Collections;
	using System.Collections.Generic;
	using System.Net.Sockets;

    /// <summary>
    /// This is the top level class of the .NET library. The AvoTalkManager 
    /// class provides the mechanism to easily send and receive messages. The manager and callback are responsible for sending devices info
    /// about its self (vendor and name), polling the network for changes in connections. 
    /// </summary>
    public class AvoTalkManager : IDisposable
    {
        //Variables
        private static object LogLock = "Locking Variable";
        /// <summary>
        /// Null while logging is off; every writer checks it under LogLock, so StopLog can close it
        /// while other threads log.
        /// </summary>
        private StreamWriter LogFile;
        private AvoTalkDevice Me;
        /// <summary>
        /// Known devices with their IP addresses and TCP sockets; used both to address outgoing
        /// messages and to resolve names for the log.
        /// </summary>
        private AvoTalkDeviceCollection DeviceTable = new AvoTalkDeviceCollection();
        /// <summary>
        /// Staging collection: OnMessage adds a discovered device here and builds the NewDevice
        /// arguments from it, and OnNewDevice, subscribed first, then removes the first staged
        /// entry.
        /// </summary>
        private AvoTalkDeviceCollection NewDevices = new AvoTalkDeviceCollection();
        /// <summary>
        /// Sending socket; SetupManager opens only UdpRecieveSocket, and a failure with either
        /// leaves both null, which turns off UDP broadcasts.
        /// </summary>
        private AvoTalkSocket UdpSocket;
        private AvoTalkSocket UdpRecieveSocket;
        private AvoTalkMulticastSocket MulticastSocket;
        private AvoTalkTCPSocket TcpSocket;
        private System.Threading.Thread BroadcastThread;
        /// <summary>
        /// Set by Close to wake the broadcast thread from its timed wait so it returns at once
        /// instead of after the rest of its sleep.
        /// </summary>
        private System.Threading.AutoResetEvent signalTerminateBroadcastThread = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Once true, SendMessage drops every message; Close sets it only after sending its
        /// Disconnect broadcast so that one still goes out.
        /// </summary>
        private bool Closing = false;

        /// <summary>
        /// Identical string literals are interned, so LogLock, SendLock and RecieveLock refer to
        /// one object and share one monitor; being static, it is also shared by every manager
        /// instance.
        /// </summary>
        internal static object SendLock = "Locking Variable";
        private Queue<AvoTalkMessageEx> receiveBuffer = new Queue<AvoTalkMessageEx>();
        private Queue<AvoTalkMessageEx> sendBuffer = new Queue<AvoTalkMessageEx>();

        internal static object RecieveLock = "Locking Variable";

        /// <summary>
        /// Outgoing message counter; in the default unchecked context it wraps from 65535 to 0.
        /// </summary>
        ushort nextMessageIndex = 0;

        //Event Registration																									
        internal delegate void DeviceEventHandler(object sender, ConnectionEventArgs e);
        internal delegate void NewMessageEventHandler(object sender, System.EventArgs e);
        internal delegate void SendMessageEventHandler(object sender, System.EventArgs e);

        public DeviceId MyId
        {
            get
            {
                return Me.Id;
            }
        }

        /// <summary>
        /// Each read returns the current value and then increments it, so two reads give 0 and then
        /// 1; the getter has this side effect and takes no lock.
        /// </summary>
        internal ushort NextMessageIndex
        {
            get
            {
                ushort returnValue = nextMessageIndex;
                nextMessageIndex++;
                return returnValue;
            }
        }

        private DeviceEventHandler newDeviceHandlers;
        private DeviceEventHandler deviceRemovedHandlers;
        private NewMessageEventHandler newMessageHandlers;
        private SendMessageEventHandler sendMessageHandlers;

        /// <summary>
        /// The accessors are synchronized on this instance. OnMessage and OnDisconnect invoke the
        /// delegate fields directly, so a handler must be subscribed before those paths run;
        /// SetupManager subscribes NewDevice and NewSendMessage itself.
        /// </summary>
        internal event DeviceEventHandler NewDevice
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                newDeviceHandlers = (DeviceEventHandler)System.Delegate.Combine(newDeviceHandlers, value);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                newDeviceHandlers = (DeviceEventHandler)System.Delegate.Remove(newDeviceHandlers, value);
            }
        }
        internal event DeviceEventHandler DeviceRemoved
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                deviceRemovedHandlers = (DeviceEventHandler)System.Delegate.Combine(deviceRemovedHandlers, value);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                deviceRemovedHandlers = (DeviceEventHandler)System.Delegate.Remove(deviceRemovedHandlers, value);
            }
        }
        internal event NewMessageEventHandler NewMessage
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                newMessageHandlers = (NewMessageEventHandler)System.Delegate.Combine(newMessageHandlers, value);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                newMessageHandlers = (NewMessageEventHandler)System.Delegate.Remove(newMessageHandlers, value);
            }
        }
        internal event SendMessageEventHandler NewSendMessage
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                sendMessageHandlers = (SendMessageEventHandler)System.Delegate.Combine(sendMessageHandlers, value);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                sendMessageHandlers = (SendMessageEventHandler)System.Delegate.Remove(sendMessageHandlers, value);
            }
        }

        /// <summary>
        /// Exposes the queue that OnMessage fills, so a subclass can drain it from its NewMessage
        /// handler.
        /// </summary>
        protected Queue<AvoTalkMessageEx> ReceiveBuffer
        {
            get
            {
                return receiveBuffer;
            }
        }
        /// <summary>
        /// This constructor will setup the AvoTalk singleton without a log file. 
        /// </summary>
		internal AvoTalkManager(DeviceId id, string manufacturer, string product, string name, AvoTalkLib.AvoTalkType deviceType, bool useUdp, bool useMulticast, string networkAdapter)
        {
            SetupManager(id, manufacturer, product, name, deviceType, useUdp, useMulticast, networkAdapter);
        }

        /// <summary>
        /// This constructor will setup the AvoTalk singleton with a log file. 
        /// </summary>
		internal AvoTalkManager(DeviceId id, string manufacturer, string product, string name, AvoTalkLib.AvoTalkType deviceType, bool useUdp, bool useMulticast, string networkAdapter, string logFile)
        {
            // The log is opened before setup so that setup failures can be logged; an empty name
            // means no log, and if StartLog throws, LogText writes nothing unless a file had
            // opened.
            try
            {
                if (logFile != "")
                {
                    this.StartLog(logFile);
                }
            }
            catch (Exception e)
            {
                this.LogText(e.Message);
            }

            SetupManager(id, manufacturer, product, name, deviceType, useUdp, useMulticast, networkAdapter);
        }

        /// <summary>
        /// Steps run in order: validate protocols, describe this device, subscribe the base
        /// handlers, open TCP, UDP and multicast, then start the poll thread. Each socket failure
        /// is logged and leaves that transport off instead of aborting setup.
        /// </summary>
        internal void SetupManager(DeviceId id, string manufacturer, string product, string name, AvoTalkLib.AvoTalkType deviceType, bool useUdp, bool useMulticast, string networkAdapter)
        {
            if (!useMulticast && !useUdp)
            {
                throw new ArgumentException("At least one of Multicast and UDP must be specified as a protocol in use by this program");
            }

            Me = new AvoTalkDevice();
            Me.Id = id;
            Me.Manufacturer = manufacturer;
            Me.Product = product;
            Me.Name = name;
            Me.Type = deviceType;
            Me.SupportsMulticast = useMulticast;

            // Subscribed before any subclass handler, so OnNewDevice runs first among NewDevice
            // handlers.
            this.NewDevice += new DeviceEventHandler(this.OnNewDevice);
            // Every raise of NewSendMessage dequeues and sends exactly one queued message,
            // synchronously on the raising thread.
            this.NewSendMessage += new SendMessageEventHandler(this.SendMessage);

            TcpSocket = new AvoTalkTCPSocket(this);

            try
            {
                // A listener failure is logged and setup continues; incoming TCP links are then
                // not accepted.
                TcpSocket.StartListening();
            }
            catch (System.Net.Sockets.SocketException e)
            {
                LogText("Failed to open TCP socket! " + e.Message);
            }


            try
            {
                if (useUdp)
                {
                    UdpSocket = new AvoTalkSocket(this);
                    UdpRecieveSocket = new AvoTalkSocket(this);
                    UdpRecieveSocket.Open(false);
                }
            }
            catch (Exception e)
            {
                UdpSocket = null;
                UdpRecieveSocket = null;
                LogText("Failed to open TCP socket! " + e.Message);
            }

            try
            {
                if (useMulticast)
                {
                    MulticastSocket = new AvoTalkMulticastSocket(this);
                    MulticastSocket.Open(false);
                }
            }
            catch (Exception e)
            {
                MulticastSocket = null;
                LogText("Failed to open Multi-cast socket! " + e.Message);
            }

            // The poll thread loops only while UdpSocket or MulticastSocket is non-null, so if
            // both failed to open it exits after its first check.
            ThreadStart myThreadDelegate = new ThreadStart(StartBroadcastThread);

            this.BroadcastThread = new System.Threading.Thread(myThreadDelegate);
            this.BroadcastThread.Name = "AvoTalk PollDeviceInfo Thread";
            // Clears any leftover signal so the new thread doesn't stop on its first wait.
            this.signalTerminateBroadcastThread.Reset();
            this.BroadcastThread.Start();

        }

        /// <summary>
        /// This getter returns list of devices found on the network.
        /// </summary>
        public List<AvoTalkDevice> Devices
        {
            // Builds a new list on each read, so callers get a snapshot; every table entry is cast
            // to AvoTalkDeviceEx.
            get
            {
                List<AvoTalkDevice> returnDevices = new List<AvoTalkDevice>();

                for (int i = 0; i < DeviceTable.GetCount(); i++)
                {
                    AvoTalkDeviceEx temp = (AvoTalkDeviceEx)DeviceTable.GetDevice(i);
                    returnDevices.Add(temp);
                }

                return returnDevices;
            }

        }

        /// <summary>
        /// Addresses a message to toId with that device's IP and this device as sender. Collection
        /// messages are addressed in place and returned as they are; any other message is wrapped
        /// in a new AvoTalkMessageEx. The null checks elsewhere show GetDevice returns null for an
        /// unknown id, so this method needs an id the table holds.
        /// </summary>
        public AvoTalkMessageEx ExtendMessage(DeviceId toId, AvoTalkMessage message)
        {
            if (message is AvoTalkCollectionMessage)
            {
                AvoTalkCollectionMessage collectionMessage = (AvoTalkCollectionMessage)message;
                collectionMessage.IPAddress = DeviceTable.GetDevice(toId).GetIPAddress();
                collectionMessage.ToDevice = toId;
                collectionMessage.DeviceId = Me.Id;
                return collectionMessage;
            }
            else
            {
                AvoTalkMessageEx returnMessage;

                returnMessage = new AvoTalkMessageEx(message);

                returnMessage.IPAddress = DeviceTable.GetDevice(toId).GetIPAddress();
                returnMessage.ToDevice = toId;
                returnMessage.DeviceId = Me.Id;

                return returnMessage;
            }
        }
        /// <summary>
        /// Handler for NewSendMessage; Send and SendToAll raise it while holding SendLock, so the
        /// dequeue is serialized with their enqueues. An IOException is logged as a send error,
        /// preferring the inner exception's text.
        /// </summary>
        void SendMessage(object sender, System.EventArgs e)
        {
            try
            {
                this.SendMessage(this.sendBuffer.Dequeue());
            }
            catch (IOException error)
            {
                LogError(true, error.InnerException != null ? error.InnerException.Message : error.Message);
            }
        }
        /// <summary>
        /// Chooses the transport from the destination: the pseudo-id BR:FFFFFF means UDP broadcast,
        /// BR:000001 means multicast, and a known device gets its TCP link if connected. Otherwise
        /// the message goes by multicast if that device supports it, else by unicast UDP to its IP;
        /// destinations not in the table are dropped without a log entry.
        /// </summary>
        void SendMessage(AvoTalkMessageEx message)
        {
            if (!this.Closing)
            {

                // Destinations are compared by their string form.
                if ("BR:FFFFFF".Equals(message.ToDevice.ToString()))  //Broadcast this message to local subnet
                {
                    try
                    {
                        if (UdpSocket != null)
                        {
                            UdpSocket.BroadcastMessage(message);
                        }
                        // The entry is logged even when the socket is null and nothing was sent.
                        LogMessage(message, true, AvoTalkLib.ATTransportType.Udp);
                    }
                    catch (System.Net.Sockets.SocketException e)
                    {
                        LogError(true, e.Message);
                    }
                }
                else if ("BR:000001".Equals(message.ToDevice.ToString()))
                {
                    try
                    {
                        if (MulticastSocket != null)
                        {
                            MulticastSocket.MulticastMessage(message);
                        }
                        LogMessage(message, true, AvoTalkLib.ATTransportType.Multicast);
                    }
                    catch (System.Net.Sockets.SocketException e)
                    {
                        LogError(true, e.Message);
                    }
                }
                else if (DeviceTable.GetDevice(message.ToDevice) != null)
                {
                    if (DeviceTable.IsTCPEnabled(message.ToDevice))  //Send across the open TCP link.
                    {
                        try
                        {
                            DeviceTable.SendMessage(message.ToDevice, message);
                            LogMessage(message, true, AvoTalkLib.ATTransportType.Tcp);
                        }
                        catch (System.Net.Sockets.SocketException e)
                        {
                            LogError(true, e.Message);
                        }
                    }
                    else  //Send it over UDP
                    {
                        try
                        {
                            AvoTalkDeviceEx device;
                            device = DeviceTable.GetDevice(message.ToDevice);
                            if (device.SupportsMulticast)
                            {
                                if (MulticastSocket != null)
                                {
                                    this.MulticastSocket.MulticastMessage(message);
                                }
                            }
                            else
                            {
                                if (this.UdpSocket != null)
                                {
                                    this.UdpSocket.SendMessage(message, device.GetIPAddress());
                                }
                            }
                            // Logged with transport Udp whether the multicast or the unicast path
                            // was taken.
                            LogMessage(message, true, AvoTalkLib.ATTransportType.Udp);
                        }
                        catch (System.Net.Sockets.SocketException e)
                        {
                            LogError(true, e.Message);
                        }

                    }

                }
            }
        }



        /// <summary>
        /// Messages carrying this device's own id are ignored, which drops its own broadcasts if
        /// they are received.
        /// </summary>
        internal void OnMessage(AvoTalkMessageEx Message)
        {
            if (!Message.DeviceId.Equals(Me.Id))
            {
                switch (Message.PacketId)
                {
                    case AvoTalkLib.AvoTalk.DeviceInfo:
                        // AddDevice's result is treated as "newly added", so a repeated
                        // announcement from a known device does nothing here.
                        if (DeviceTable.AddDevice(Message))
                        {
                            LogMessage(Message, false, AvoTalkLib.ATTransportType.None);
                            // A failed TCP connect is only logged; the device stays in the table
                            // and later sends fall back to UDP or multicast.
                            if (!ConnectOverTCP(Message.DeviceId))
                            {
                                LogText("Unable to connect over TCP to: " + Message.DeviceId.ToString());
                            }

                            Thread.Sleep(100); //Give the system time to move the Receive data into the accept device Collection

                            NewDevices.AddDevice(Message);
                            this.newDeviceHandlers(this, new ConnectionEventArgs(NewDevices.GetDevice(Message.DeviceId)));

                            String DeviceConnectedMessage = "Device Connected:\t" + (DeviceTable.GetDeviceName(Message.DeviceId) + "\t" + Message.DeviceId.ToString());
                            LogText(DeviceConnectedMessage);
                        }
                        break;
                    case AvoTalkLib.AvoTalk.PollDeviceInfo:
                        bool newDevice;
                        // Adds the poller if unknown, then replies with this device's own info
                        // whether it was new or not, so every poll is answered directly.
                        newDevice = DeviceTable.AddDevice(Message);
                        if (DeviceTable.GetDevice(Message.DeviceId) != null)
                            this.SendMessage(ExtendMessage(Message.DeviceId, Me.CreateMessage()));

                        Thread.Sleep(100); //Give the system time to move the Receive data into the accept device Collection
                        if (newDevice)
                        {
                            this.NewDevices.AddDevice(Message);
                            this.newDeviceHandlers(this, new ConnectionEventArgs(NewDevices.GetDevice(Message.DeviceId)));

                            LogText("Device Connected:\t" + (DeviceTable.GetDeviceName(Message.DeviceId) + "\t" + Message.DeviceId.ToString()));
                        }
                        break;

                    case AvoTalkLib.AvoTalk.Disconnect:
                        // Removes the sender from the table and raises DeviceRemoved through
                        // OnDisconnect.
                        LogMessage(Message, false, AvoTalkLib.ATTransportType.None);
                        this.OnDisconnect(Message.DeviceId);
                        break;

                    default:
                        LogMessage(Message, false, AvoTalkLib.ATTransportType.None);
                        // The queue and the NewMessage raise happen under the shared monitor, so
                        // subscribers run synchronously on the receiving thread while it is held.
                        lock (RecieveLock)
                        {
                            this.receiveBuffer.Enqueue(Message);
                            this.newMessageHandlers(null, null);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// This send command can be used to send messages to any known device.
        /// </summary>
        public void Send(DeviceId toId, AvoTalkMessage message)
        {
            lock (SendLock)
            {
                if (DeviceTable.GetDevice(toId) != null)
                {
                    sendBuffer.Enqueue(ExtendMessage(toId, message));
                    this.sendMessageHandlers(null, null);
                }
            }
        }

        /// <summary>
        /// This send command can be used to send messages to the all known devices.
        /// </summary>
        internal void SendToAll(AvoTalkMessage message)
        {
            lock (SendLock)
            {
                for (int i = 0; i < DeviceTable.GetCount(); i++)
                {
                    if (!new DeviceId("BR:FFFFFF").Equals(DeviceTable.GetDevice(i).Id)
                        && !new DeviceId("BR:000001").Equals(DeviceTable.GetDevice(i).Id))
                    {
                        this.sendBuffer.Enqueue(ExtendMessage(DeviceTable.GetDevice(i).Id, message));
                        this.sendMessageHandlers(null, null);
                    }
                }
            }
        }

        /// <summary>
        /// This runs as a seperate thread, it will poll the network for a new device at a random poll speed but on average once every 6 seconds. 
        /// The poll thread is started at package creation and terminated when the object is closed.
        /// </summary>
        private void StartBroadcastThread()
        {
            Random random = new Random();
            while (UdpSocket != null || MulticastSocket != null)
            {
                AvoTalkMessage message = new AvoTalkMessage();

                message = Me.CreateMessage();

                message.PacketId = AvoTalkLib.AvoTalk.PollDeviceInfo;
                if (UdpSocket != null)
                {
                    this.SendMessage(ExtendMessage(new DeviceId("BR:FFFFFF"), message));
                }
                if (MulticastSocket != null)
                {
                    this.SendMessage(ExtendMessage(new DeviceId("BR:000001"), message));
                }


                // random.Next(-1000, 1000) yields -1000 to 999, so the wait runs from 5001 ms
                // (999) to 7000 ms (-1000), about six seconds on average.
                int sleepMS = 6000 - random.Next(-1000, 1000);
                if (this.signalTerminateBroadcastThread.WaitOne(sleepMS, false))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Opens an outgoing link to the device's IP and its announced listening port and stores it
        /// in the table. A SocketException yields false; any other exception, such as one from
        /// parsing the address, reaches the caller.
        /// </summary>
        internal bool ConnectOverTCP(DeviceId ConnectDevice)
        {
            bool returnStatus = true;
            AvoTalkTCPSocket socket = new AvoTalkTCPSocket(this);
            if (socket != null)
            {
                try
                {
                    socket.Open(DeviceTable.GetDevice(ConnectDevice).GetIPAddress(), DeviceTable.GetDevice(ConnectDevice).ListeningPort);
                    DeviceTable.SetSocket(ConnectDevice, socket);
                }
                catch (SocketException)
                {
                    return false;
                }
            }
            else
            {
                returnStatus = false;
            }
            return returnStatus;
        }

        /// <summary>
        /// The event arguments and the log line are built before removal, because both look the
        /// device up in the table.
        /// </summary>
        internal void OnDisconnect(DeviceId device)
        {

            ConnectionEventArgs Dis = new ConnectionEventArgs(DeviceTable.GetDevice(device));
            String DeviceDisconnectedMessage = "Device Disconnected:\t" + (DeviceTable.GetDeviceName(device) + "\t" + device.ToString());
            LogText(DeviceDisconnectedMessage);

            DeviceTable.Remove(device);
            this.deviceRemovedHandlers(this, Dis);


        }
        /// <summary>
        /// Removes the oldest staged device, which is not necessarily the one just announced; the
        /// event arguments already hold their device reference, so later handlers still see it.
        /// </summary>
        internal void OnNewDevice(object sender, ConnectionEventArgs e)
        {
            AvoTalkDevice device;
            lock (RecieveLock)
            {
                if (NewDevices.GetCount() > 0)
                {
                    device = NewDevices.GetDevice(0);
                    NewDevices.Remove(device.Id);
                }
            }
        }

        public AvoTalkMessage CreateNewMessage()
        {
            return Me.CreateMessage();
        }

        /// <summary>
        /// Activates the debug logging system
        /// </summary>
        /// <returns> 
        /// True if the log file was successfully created.
        /// </returns>	
        public bool StartLog(string fileName)
        {
            FileInfo file = new FileInfo(fileName);
            file.Directory.Create();

            //Close any existing log
            this.StopLog();
            LogFile = File.AppendText(fileName);
            if (LogFile == null)
            {
                return false;
            }

            DateTime d = System.DateTime.Now;
            LogFile.WriteLine("");
            LogFile.WriteLine("");
            LogFile.WriteLine("Logging Started: " + d.ToString());
            if (UdpSocket != null)
            {
                LogFile.WriteLine("UDP Enabled");
            }
            if (MulticastSocket != null)
            {
                LogFile.WriteLine("Multicast Enabled");
            }
            LogFile.Flush();

            return true;
        }

        /// <summary>
        /// Deactivates the debug logging system
        /// </summary>
        public void StopLog()
        {
            lock (LogLock)
            {
                if (LogFile != null)
                {
                    LogFile.Close();
                    LogFile = null;
                }
            }
        }

        /// <summary>
        /// Writes "time, tab, Send Error or Receive Error, tab, text", flushing each line so the
        /// file stays current if the process stops.
        /// </summary>
        internal void LogError(bool Send, string ErrorMsg)
        {
            DateTime MessageTime = System.DateTime.Now;
            String Type;
            String Output;

            if (Send)
            {
                Type = "Send Error: ";
            }
            else
            {
                Type = "Receive Error: ";
            }

            lock (LogLock)
            {
                if (LogFile != null)
                {
                    Output = MessageTime + "\t" + Type + "\t" + ErrorMsg;
                    LogFile.WriteLine(Output);
                    LogFile.Flush();
                }
            }
        }

        /// <summary>
        /// For outgoing messages the destination name comes from the table and the source is this
        /// device; incoming messages are the reverse. The lookup runs before LogLock is taken.
        /// </summary>
        internal void LogMessage(AvoTalkMessageEx Message, bool Send, AvoTalkLib.ATTransportType transport)
        {
            String Source, Destination;
            AvoTalkLib.AvoTalk Id;

            DateTime MessageTime = System.DateTime.Now;
            if (Send)
            {
                Destination = DeviceTable.GetDeviceName(Message.ToDevice);
                Source = Me.Name;
            }
            else
            {
                Source = DeviceTable.GetDeviceName(Message.DeviceId);
                Destination = Me.Name;
            }

            Id = Message.PacketId;

            lock (LogLock)
            {
                if (LogFile != null)
                {
                    LogFile.WriteLine(MessageTime + "\t\t" + Source + "\t\t" + Destination + "\t\t" + Id + "\t\t" + transport.ToString());

                    LogFile.Flush();
                }
            }
        }

        internal void LogText(String Message)
        {

            lock (LogLock)
            {
                if (LogFile != null)
                {
                    LogFile.WriteLine(Message);
                    LogFile.Flush();
                }
            }
        }

        /// <summary>
        /// Attaches a socket accepted by the listener to the table entry with that remote IP; an
        /// ArgumentException from the table is logged as an unknown device.
        /// </summary>
        internal void AddTcpSocketToDevice(AvoTalkTCPSocket socket, string remoteIP)
        {
            try
            {
                DeviceTable.AddTcpSocket(socket, remoteIP);
            }
            catch (ArgumentException)
            {
                LogError(false, "A TCP connection was accepted from an unknown device");
            }
        }
        /// <summary>
        /// De-Activates all AvoTalk functions for this device. Will close the log file and stop the poll.
        /// </summary>
        public void Close()
        {
            TcpSocket.Close();
            if (this.UdpRecieveSocket != null)
            {
                UdpRecieveSocket.Close();
            }
            AvoTalkMessage message = Me.CreateMessage();
            message.CreatePacket(AvoTalkLib.AvoTalk.Disconnect, new byte[0]);
            this.SendMessage(ExtendMessage(new DeviceId("BR:FFFFFF"), message));
            this.Closing = true;
            UdpSocket = null;
            if (MulticastSocket != null)
            {
                MulticastSocket.Close();
                MulticastSocket = null;
            }

            signalTerminateBroadcastThread.Set();
            BroadcastThread.Join();
            StopLog();
        }

        /// <summary>
        /// De-Activates all AvoTalk functions for this device. Will close the log file and stop the poll.
        /// </summary>
        public void Dispose()
        {
            this.Close();
        }
    }

    /// <summary>
    /// Adds module dispatch on top of the manager: new and removed devices go to every added
    /// module, and each incoming message goes to the module registered for its packet id.
    /// </summary>
    public class NetworkManager : AvoTalkManager
    {
        private IFidoInterface fido;
        private List<NetworkModule> NetworkModules = new List<NetworkModule>();
        /// <summary>
        /// Maps a packet id to one module.
        /// </summary>
        private System.Collections.Hashtable MessageRouting = new System.Collections.Hashtable();

        /// <summary>
        /// An unnamed Mutex, so it excludes threads of this process only. It belongs to the thread
        /// that acquired it, and ReleaseFido must run on that same thread.
        /// </summary>
        private Mutex CriticalLock = new Mutex();

        /// <summary>
        /// Subscribes after the base setup has run, so the base OnNewDevice runs before
        /// OnNewAvoTalkDevice.
        /// </summary>
        public NetworkManager(IFidoInterface fido, DeviceId id, string manufacturer, string product, string name, AvoTalkLib.AvoTalkType deviceType, bool useUdp, bool useMulticast, string networkAdapter, string logFile) :
            base(id, manufacturer, product, name, deviceType, useUdp, useMulticast, networkAdapter, logFile)
        {
            this.fido = fido;
            this.NewMessage += new NewMessageEventHandler(OnNewAvoTalkMessage);
            this.NewDevice += new DeviceEventHandler(OnNewAvoTalkDevice);
            this.DeviceRemoved += new DeviceEventHandler(NetworkManager_DeviceRemoved);
        }

        void NetworkManager_DeviceRemoved(object sender, ConnectionEventArgs e)
        {
            foreach (NetworkModule module in NetworkModules)
            {
                module.OnDeviceRemoved(e.Device);
            }
        }


        /// <summary>
        /// Chains with an empty adapter and an empty log name, which means no log file.
        /// </summary>
        public NetworkManager(IFidoInterface fido, DeviceId id, string manufacturer, string product, string name, bool useUdp, bool useMulticast, AvoTalkLib.AvoTalkType deviceType) :
            this(fido, id, manufacturer, product, name, deviceType, useUdp, useMulticast, "", "")
        {
        }


        public NetworkManager(IFidoInterface fido, DeviceId id, string manufacturer, string product, string name, bool useUdp, bool useMulticast, AvoTalkLib.AvoTalkType deviceType, string logFile) :
            this(fido, id, manufacturer, product, name, deviceType, useUdp, useMulticast, "", logFile)
        {
        }




        /// <summary>
        /// Nasty critical section function, use do do stuff to Fido in a multi-threaded/process 
        /// safe way
        /// </summary>
        public IFidoInterface GetFido()
        {
            if (this.CriticalLock.WaitOne(3000, false) == false)
            {
                throw new TimeoutException("The Network Manager was unable to retrieve Fido from another process");
            }
            return fido;
        }

        public void ReleaseFido()
        {
            this.CriticalLock.ReleaseMutex();
        }

        public void AddNewHandler(NetworkModule newModule)
        {
            this.NetworkModules.Add(newModule);
        }

        /// <summary>
        /// A second registration for the same id is ignored, so the first module keeps that id.
        /// </summary>
        public void RegisterMessage(NetworkModule module, AvoTalkLib.AvoTalk messageId)
        {
            if (this.MessageRouting.Contains(messageId) == false)
            {
                this.MessageRouting.Add(messageId, module);
            }
        }


        internal void OnNewAvoTalkDevice(object sender, ConnectionEventArgs e)
        {
            foreach (NetworkModule module in NetworkModules)
            {
                module.OnNewDevice(e.Device);
            }
        }


        /// <summary>
        /// Drains the whole queue on each raise. A message whose id has no registered module is
        /// dropped, because the Hashtable indexer returns null for a missing key.
        /// </summary>
        internal void OnNewAvoTalkMessage(object sender, System.EventArgs e)
        {
            while (ReceiveBuffer.Count > 0)
            {

                lock (RecieveLock)
                {
                    AvoTalkMessage message = ReceiveBuffer.Dequeue();
                    NetworkModule module = (NetworkModule)MessageRouting[message.PacketId];

                    if (module != null)
                    {
                        module.OnMessage(new AvoTalkMessageEx(message));
                    }
                }// End Syncronized critical region.
            }
        }
    }
}
