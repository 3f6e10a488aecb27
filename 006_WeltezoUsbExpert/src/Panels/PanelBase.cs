/*
 * Talks to one USB-attached panel. Outgoing commands are framed with a four-byte header and
 * written on a background InvokeQueue. Data arriving on the bound input pipes is queued to the
 * same worker, reassembled when an interrupt packet arrives split, parsed by header, and
 * dispatched to per-command handlers or registered message filters. Start sends GetVersion, and
 * each identity reply requests the next item, raising InfoChanged as values arrive. A periodic
 * Pulse polls the panel, flags it as not responding when nothing arrives between checks, and
 * exchanges hardware-lock tokens; once the lock has no lives, DoWrite and OnNewData do nothing.
 * Writes, ClosePipes and Dispose coordinate through pipeLock and two reset events, so closing
 * stops pending transfers.
 */
using Weltezo.Branolia.UsbExpert;
using Weltezo.General.ExceptionHandling;
using Weltezo.General.Utilities;
using Weltezo.UsbExpert.PanelEncryption;
using Weltezo.WinUSB.Framework;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;


namespace Weltezo.UsbExpert.Panels
{
    // Base class for comms with all panels
    // applications can subclass this as new properties and commands
    // are added to the device firmware
    internal abstract partial class PanelBase
    {
        //all status state flags
        [Flags]
        public enum PanelState
        {
            /// <summary>
            /// Each value is a single bit, so several conditions can be held in state at once.
            /// Normal is the absence of every bit; for example, Error | NotResponding is 0x06.
            /// </summary>
            Normal = 0x00,
            Unattached = 0x01,
            Error = 0x02,
            NotResponding = 0x04,
            Reset = 0x08,
            BootMode = 0x10,
            IdError = 0x20,
        }

        /// <summary>
        /// Handlers are kept in Events under the EventStatusChanged key rather than in a delegate
        /// field, so all five events share one EventHandlerList.
        /// </summary>
        public event EventHandler<StatusChangedEventArgs> StatusChanged
        {
            add { Events.AddHandler(EventStatusChanged, value); }
            remove { Events.RemoveHandler(EventStatusChanged, value); }
        }

        //create the status changed, reset changed, panel id changed and control status events
        protected void OnStatusChanged(StatusChangedEventArgs e)
        {
            // The delegate is fetched into a local once, then tested and invoked, so the same
            // delegate that was checked is the one called.
            var temp = Events[EventStatusChanged] as EventHandler<StatusChangedEventArgs>;
            if (temp != null)
                temp(this, e);
        }

        public event EventHandler<ResetEventArgs> ResetReport
        {
            add { Events.AddHandler(EventResetReport, value); }
            remove { Events.RemoveHandler(EventResetReport, value); }
        }             

        /// <summary>
        /// Same lookup-and-invoke pattern as OnStatusChanged. It is called by ProcessResetReport
        /// when a ResetInfo packet is handled on the input queue's worker.
        /// </summary>
        protected void RaiseResetReport(ResetEventArgs e)
        {
            EventHandler<ResetEventArgs> handler;
            handler = Events[EventResetReport] as EventHandler<ResetEventArgs>;
            if (handler != null)
                handler(this, e);
        }

        public event EventHandler<EventArgs> IdChanged
        {
            add { Events.AddHandler(EventIdChanged, value); }
            remove { Events.RemoveHandler(EventIdChanged, value); }
        }
        
        /// <summary>
        /// Raised by SetPanelId only when the id actually differs from the stored one.
        /// </summary>
        protected void OnIdChanged()
        {
            var temp = Events[EventIdChanged] as EventHandler<EventArgs>;
            if (temp != null)
                temp(this, EventArgs.Empty);
        }

        public event EventHandler<EventArgs> InfoChanged
        {
            add { Events.AddHandler(EventInfoChanged, value); }
            remove { Events.RemoveHandler(EventInfoChanged, value); }
        }

        /// <summary>
        /// Raised after most identity replies in ProcessPacket and whenever CANBusDevices changes
        /// value.
        /// </summary>
        protected void OnInfoChanged()
        {
            var temp = Events[EventInfoChanged] as EventHandler<EventArgs>;
            if (temp != null)
                temp(this, EventArgs.Empty);
        }

        // Event that fires in response to a control DMX or playback fader value
        public event PanelItemEventHandler<PanelItemValue> ControlResponse
        {
            add { Events.AddHandler(EventControlResponse, value); }
            remove { Events.RemoveHandler(EventControlResponse, value); }
        }
        /// <summary>
        /// Called from ProcessControlResponse with the two bytes of a Control reply. The handler
        /// receives only the value, with no sender argument.
        /// </summary>
        protected void OnControlResponse(PanelItemValue status)
        {
            var temp = Events[EventControlResponse] as PanelItemEventHandler<PanelItemValue>;
            if (temp != null)
                temp(status);
        }

        /// <summary>
        /// Created in the constructor from a fixed key. Its Lives, MaxLives, NewTimeInterval and
        /// token methods drive the licence checks in Pulse, SendToken and ProcessTokenReply.
        /// </summary>
        public virtual Encryption HardwareLock { get; protected set; }

        /// <summary>
        /// Everything the worker touches is created before the queue starts. _TransferCompleted
        /// starts signalled so the first DoWrite does not wait, and _signalClosingPipes starts
        /// unsignalled.
        /// </summary>
        public PanelBase()
        {
            _Description = "";
            _SoftwareVersion = "";
            _BootVersion = "";

            pipeLock = new object();
            _TransferCompleted = new ManualResetEvent(true);
            _signalClosingPipes = new ManualResetEvent(false);
            inputQueue = new InvokeQueue();

            // A new panel counts as responding. A LiveCount of 100 means the first Pulse body runs
            // on the 101st call.
            Status_Normal = true;
            LiveCount = 100;

            Events = new EventHandlerList();

            Name = String.Empty;

            // Message Filter Dictionary
            filterDictionary = new Dictionary<PanelDefs.PanelCommands, IMessageFilter>();

            //build the encryption key and create the hardware lock
            var build = new Encryption.EncryptionKey
            {
                x1 = 24, x2 = 5, x3 = 29, x4 = 41, x5 = 15, x6 = 20, x7 = 11, x8 = 57, x9 = 13, x10 = 17, x11 = 29, x12 = 57, x13 = 10, x14 = 54,
                x1B = BITS.BIT3, x2B = BITS.BIT0, x3B = BITS.BIT4, x4B = BITS.BIT2, x5B = BITS.BIT1, x6B = BITS.BIT6, x7B = BITS.BIT5, x8B = BITS.BIT5,
                x9B = BITS.BIT2, x10B = 0, x11B = 0, x12B = BITS.BIT7
            };
            HardwareLock = new Encryption(build);
            // Needs HardwareLock to exist first. Pulse counts this value down and sends a token
            // once it goes negative.
            KeepAliveCounter = HardwareLock.NewTimeInterval();

            // The read callback and the exception handler are wired before the queue starts, so
            // queued work never runs without them. ProcessRead, DoWrite and DoIsoWrite are all
            // queued here.
            readCallback = new BackgroundWorkCallback(ProcessRead);
            //set up the big bertha inputQueue
            inputQueue.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionOnUsbThread);
            inputQueue.Start();
        }

        /// <summary>
        /// Exceptions escaping queued work, such as the IOException DoWrite rethrows, are logged
        /// here instead of reaching the caller that queued the work.
        /// </summary>
        private void UnhandledExceptionOnUsbThread(object sender, UnhandledExceptionEventArgs e)
        {
            ExceptionManager.LogException((Exception)e.ExceptionObject, System.Diagnostics.TraceEventType.Error);
        }

        /// <summary>
        /// The finalizer reuses Dispose, and the isDisposed check makes any second call do nothing.
        /// </summary>
        ~PanelBase()
        {
            Dispose();
        }

        protected bool isDisposed = false;

        public bool IsDisposed
        {
            get { return isDisposed; }
        }

        /// <summary>
        /// Events are disposed first, so status reports raised while pipes close have no handlers.
        /// ClosePipes then signals pending writes to give up before the queue is stopped.
        /// </summary>
        public virtual void Dispose()
        {
            if (!isDisposed)
            {
                Events.Dispose();
                ClosePipes();
                inputQueue.Stop();
                isDisposed = true;
            }
        }

        /// <summary>
        /// The public setter lets a caller replace the list, which drops every handler already
        /// subscribed.
        /// </summary>
        public EventHandlerList Events { get; set; }

        // Some IDs..  USB Bus ID and a Progress sum panel ID
        // (Progress Sums in DC20s are made up of a mix of Desks and Pods
        // which are entirely seperate physical entities, unless both are connected to
        // a CAN BUS, in which case there is only one Panel, that has multi
        // device ID...  Joy..)

        public int DeviceId { get; set; }
        public int ProductId { get; set; }

        /// <summary>
        /// Changed only through SetPanelId, from GetVersion, Poll and ResetInfo replies. Its low
        /// byte is the first byte of every outgoing header.
        /// </summary>
        protected int _PanelId;
        public int PanelId { get { return _PanelId; } }
        /// <summary>
        /// For example, a panel with id 35 whose PanelType is 32 has index 3.
        /// </summary>
        public virtual int PanelIndex { get { return _PanelId - PanelType; } }

        public const ushort PanelPid = 0;


        //abstract
        public abstract int PanelType { get; }

        //abstract - Returns true if the panel has Wings or Progress Sums
        //to enable/disable menu and command options where available/ignore where not 
        public abstract PanelRoles Roles { get; }

        /// <summary>
        /// Seconds since DateTime.MinValue, using UTC ticks. It is updated on each 64-byte step of
        /// every received block.
        /// </summary>
        public double LastReadTime { get; protected set; }

        /// <summary>
        /// These only change bits and raise no event, so callers raise StatusChanged themselves, as
        /// Pulse and ProcessPollReply do.
        /// </summary>
        public void SetStatus(PanelState stateFlag)
        {
            state |= stateFlag;
        }

        public void ClearStatus(PanelState stateFlag)
        {
            state &= ~stateFlag;
        }

        public PanelState Status
        {
            get { return state; }
        }

        /// <summary>
        /// Unchanged ids are skipped, so IdChanged fires once per real change. An exception from a
        /// handler is logged and does not reach the packet handler.
        /// </summary>
        protected void SetPanelId(int Id)
        {
            try
            {
                //if the id has changed then record it
                if (Id != _PanelId)
                {
                    _PanelId = Id;
                    OnIdChanged();
                    //change the hardware lock so that it is personal to this panel
                    if (HardwareLock != null)
                    {
                        // This runs after OnIdChanged, so handlers see the new PanelId before the
                        // lock description is updated.
                        HardwareLock.Description =
                            string.Format("{0} with Id {1}", Name, Id);
                    }
                }
            }

            catch (Exception Ex) { ExceptionManager.LogException(Ex, System.Diagnostics.TraceEventType.Error); }
        }

        // Information about the panel
        public string Name { get; protected set; } //eg 'DC20 Desk'
        public string Description { get { return _Description; } set { _Description = value; } } // from the Firmware
        public int RevisionNumber { get; set; } // As above
        /// <summary>
        /// Subclasses return true to add an IPAddress request to the identity chain after
        /// ChipConfiguration.
        /// </summary>
        public virtual bool HasIpAddress
        {
            get { return false; }
        }      

        public string SoftwareVersion { get { return _SoftwareVersion; } }
        public string BootVersion { get { return _BootVersion; } }
        public int ChipRevision { get { return _ChipRevision; } }
        public string SerialNumber { get; protected set; }
        public string MACAddress { get; protected set; }

        public System.Net.IPAddress IpAddress { get; set; }
        public System.Net.IPAddress SubnetMask { get; set; }
        public System.Net.IPAddress GatewayAddress { get; set; }
       
        /// <summary>
        /// InfoChanged fires only when the count differs, so setting the same value twice notifies
        /// once.
        /// </summary>
        public int CANBusDevices
        {
            get { return canBusCount; }
            protected set
            {
                if (canBusCount != value)
                {   
                    canBusCount = value;
                    OnInfoChanged();
                }
            }
        }

        public int Temperature { get; protected set; }
        public int FanSpeed { get; protected set; }

        public virtual int DmxPorts { get { return 0; } }

        /// <summary>
        /// Reading gives false in this class. Setting true sends EnterBoot, and setting false does
        /// nothing.
        /// </summary>
        public virtual bool BootMode { get { return false; } set { if (value) EnterBootMode(); } }

        public const uint TIME_OUT = 0x00; // wait forever
        /// <summary>
        /// Bounds how long DoWrite waits for the previous transfer or a close signal before
        /// reporting a write timeout.
        /// </summary>
        public const int TransferTimeout = 5000; // milliseconds
        public const int TransferWait = 1000; // milliseconds
        //package timeout after received from USB bus...
        public const int RecieveTimeout = 2000;

        /// <summary>
        /// Subclasses override these four ids to choose which pipes BindToPipe accepts for each
        /// role.
        /// </summary>
        public virtual int InEndpoint { get { return -1; } }
        public virtual int OutEndpoint { get { return -1; } }
        public virtual int InEndpointBulk { get { return -1; } }
        public virtual int OutEndpointBulk { get { return -1; } }  
        
        //returns true if the usbdevice has any pipe bound
        public bool HasPipes()
        {
            if (InPipe != null)
                return true;
            if (OutPipe != null)
                return true;
            if (InPipeBulk != null)
                return true;
            if (OutPipeBulk != null)
                return true;
            return false;
        }

        public UsbDevice Device {
            get { return device; }
            set {  
                if (device != value)
                     device = value;     
            }
        }

        /// <summary>
        /// Each comparison is independent, so a pipe whose id matches several endpoint properties
        /// is assigned to each. Setting an in pipe starts listening, and setting an out pipe starts
        /// its transfer.
        /// </summary>
        public virtual void BindToPipe(IUsbPipe Pipe)
        {
            //associates a pipe with the device for the duration of the device's lifetime
            //if we get a pipe thats bound to the device end point then create the binding
            if (Pipe.EndpointId == InEndpoint)
                InPipe = Pipe;

            if (Pipe.EndpointId == OutEndpoint)
                OutPipe = Pipe;

            if (Pipe.EndpointId == InEndpointBulk)
                InPipeBulk = Pipe;

            if (Pipe.EndpointId == OutEndpointBulk)
                OutPipeBulk = Pipe;
        }

        /// <summary>
        /// Unlike OutPipe, there is no change check here. Assigning the same pipe again calls
        /// ListenToPipe again, which subscribes only while IsInUse reports false.
        /// </summary>
        public IUsbPipe InPipe
        {
            get { return inPipe; }
            set
            {
                inPipe = value;
                if (inPipe != null)
                    ListenToPipe(inPipe);
            }
        }

        public IUsbPipe OutPipe
        {
            get { return outPipe; }
            set
            {
                // StartTransfer runs only on a real change, so reassigning the current pipe has no
                // effect. Assigning null, as ClosePipes does, just clears the field.
                if (outPipe != value)
                {
                    outPipe = value;
                    if (outPipe != null)
                    {
                        outPipe.StartTransfer();
                    }
                }
            }
        }

        public IUsbPipe InPipeBulk
        {
            get { return inPipeBulk; }
            set
            {
                inPipeBulk = value;
                if (inPipeBulk != null)
                    ListenToPipe(inPipeBulk);
            }
        }

        public IUsbPipe OutPipeBulk
        {
            get { return outPipeBulk; }
            set
            {
                if (outPipeBulk != value)
                {
                    outPipeBulk = value;
                    if (outPipeBulk != null)
                    {
                        outPipeBulk.StartTransfer();
                    }
                }
            }
        }

        /// <summary>
        /// The IsInUse check keeps handlers from being attached to a pipe that is already in use.
        /// NewData then goes through ProcessPipeInput to the input queue, and status changes are
        /// reported as errors.
        /// </summary>
        protected virtual void ListenToPipe(IUsbPipe ListenPipe)
        {
            if (ListenPipe != null && !ListenPipe.IsInUse())
            {
                //bind to pipe events
                ListenPipe.NewData += new NewDataHandler(ProcessPipeInput);
                ListenPipe.PipeStatusChanged += new EventHandler<PipeStatusEventArgs>(OnPipeStatusChanged);
                //start to listen
                ListenPipe.StartTransfer();
            }
        }

        // Pipe IO and command helpers
        public void WriteToPipe(MemoryStream Data)
        {
            WriteToPipe(OutPipe, Data);
        }

        /// <summary>
        /// Uses OutPipeBulk, but follows the same queued DoWrite path, lock and timeouts as
        /// WriteToPipe.
        /// </summary>
        public void WriteToBulkPipe(MemoryStream Data)
        {
            WriteToPipe(OutPipeBulk, Data);
        }

        //all writes happen on a background thread
        protected void WriteToPipe(IUsbPipe pipe, MemoryStream data)
        {
            //check we have a handle to a pipe to write to ...
            if (pipe != null)
            {
                // The write is only queued here. Problems DoWrite finds later reach callers
                // through StatusChanged, not through this call.
                inputQueue.Invoke(new WritePipeCallback(DoWrite), pipe, data);
            }
            //if not then...
            else OnStatusChanged(new StatusChangedEventArgs(PanelState.Error, "Pipe Handle Not Available", null));
        }

        //writes happen on a background process
        private void DoWrite(IUsbPipe pipe, MemoryStream data)
        {
            // Writes are dropped silently while disabled. Pulse sets this flag when the hardware
            // lock has no lives left.
            if (_Disabled)
                return;

            // WaitAny returns the lowest signalled index, so a close request wins over a completed
            // transfer when both are set.
            var handles = new WaitHandle[2];
            handles[0] = _signalClosingPipes;
            handles[1] = _TransferCompleted;

            // An empty stream is skipped without waiting or reporting anything.
            if (data.Length > 0)
            {
                //lock the thread during write operations
                lock (pipeLock)
                {
                    // pipeLock allows one write at a time, and it makes ClosePipes wait until the
                    // current write leaves this block.
                    try
                    {
                        //if we can still write ... then wait for writing to complete
                        switch (WaitHandle.WaitAny(handles, TransferTimeout, false))
                        {

                            case 1: // wrote data ok
                                    //check the in pipe is not in use, or...
                                if (inPipe != null && !inPipe.IsInUse())
                                {
                                    //... if the device or pipe has gone away report an error
                                    OnStatusChanged(new StatusChangedEventArgs(PanelState.Error, "Cannot read response as pipe is not ready", null));
                                }
                                //if the pipe is not a control pipe
                                if (pipe != null && !pipe.IsControlPipe())
                                {
                                    //write the data on the usb bus
                                    byte[] sendData = data.ToArray();
                                    // The event is reset before writing and set again in finally.
                                    // The next DoWrite therefore waits for this transfer, and a
                                    // failed write still releases it.
                                    _TransferCompleted.Reset();

                                    try
                                    {
                                        pipe.Write(sendData, TIME_OUT, (uint)data.Length);
                                    }
                                    finally
                                    {
                                        _TransferCompleted.Set();
                                    }
                                }
                                else
                                {
                                    //unconfigured, unusable, the same in this case
                                    OnStatusChanged(new StatusChangedEventArgs(PanelState.Error, "Pipe is not configured", null));
                                }
                                break;

                            // Neither event was set within 5000 ms. Nothing is written, and this
                            // packet's data is dropped.
                            case WaitHandle.WaitTimeout:
                                OnStatusChanged(new StatusChangedEventArgs(PanelState.Error, "Write Timeout Expired", null));
                                break;

                            case 0: //_signalClosingPipes - no error
                                break;
                        }
                        return;
                    }
                    catch (IOException)
                    {
                        // An IOException is swallowed if the close signal arrives within 500 ms.
                        // Otherwise it is rethrown to the queue and logged by
                        // UnhandledExceptionOnUsbThread.
                        if (_signalClosingPipes.WaitOne(500))
                            return;
                        else
                             throw;
                    }
                }
            }
        }

        /// <summary>
        /// Queued like other writes, but handled by DoIsoWrite, which takes no lock and does not
        /// wait on either reset event.
        /// </summary>
        public void WriteToIsochronousPipe(MemoryStream data)
        {
            inputQueue.Invoke(new IsoChronousCallback(DoIsoWrite), data);
        }

        

        //write the data packet on the background thread
        private void DoIsoWrite(MemoryStream data)
        {
            // Writes straight to the bulk out pipe. A missing or control pipe is skipped without a
            // status event.
            if (outPipeBulk != null && !outPipeBulk.IsControlPipe())
            {
                outPipeBulk.Write(data.ToArray(), TIME_OUT, (uint)(data.Length));
            }
        }

        // Formatting of panel packets

        public void ConstructPacketHeader(BinaryWriter packet, byte commandType, ushort sizeOrAddress)
        {
            //endian safe writing of the syn command
            packet.Write((byte)_PanelId);
            // The header is four bytes: panel id, command, then the size's high byte and low byte.
            // For example, size 0x0102 goes out as 01 02.
            packet.Write(commandType);
            packet.Write((byte)((sizeOrAddress >> 8) & 0xff));
            packet.Write((byte)(sizeOrAddress & 0xff));
        }

        /// <summary>
        /// Reverses ConstructPacketHeader. C# evaluates the left ReadByte first, so the first size
        /// byte becomes the high byte, and the reader is left at the payload.
        /// </summary>
        protected PanelDefs.PanelPacketHeader ReadHeader(BinaryReader Data)
        {
            //endian safe reading of the syn command
            PanelDefs.PanelPacketHeader Header;
            Header.PanelId = Data.ReadByte();
            Header.CommandType = Data.ReadByte();
            Header.PacketSize = (UInt16)((Data.ReadByte() << 8) + Data.ReadByte());

            return Header;
        }

        /// <summary>
        /// The close signal is set before taking pipeLock, so a DoWrite waiting inside the lock
        /// returns through case 0 and releases it. Nothing in this class resets the signal, so
        /// later writes also return that way without writing.
        /// </summary>
        public virtual void ClosePipes()
        {
            //signal to all current background tasks
            _signalClosingPipes.Set();

            lock (pipeLock)
            {
                // StopTransfer calls run in parallel, and all must finish before the pipes are
                // cleared. The null assignments neither listen nor start transfers.
                var tasks = new List<Task>();
                //if a pipe exists then..
                if (inPipe != null)
                    //stop reading the input pipe
                    tasks.Add(Task.Run(() => inPipe.StopTransfer()));

                if (outPipe != null)
                    //stop writing the output pipe
                    tasks.Add(Task.Run(() => outPipe.StopTransfer()));

                if (inPipeBulk != null)
                    //stop reading the bulk input pipe
                    tasks.Add(Task.Run(() => inPipeBulk.StopTransfer()));

                if (outPipeBulk != null)
                    //stop writing the bulk output pipe      
                    tasks.Add(Task.Run(() => outPipeBulk.StopTransfer()));
                // If any StopTransfer throws, WaitAll raises an AggregateException and the four
                // pipes stay assigned.
                Task.WaitAll(tasks.ToArray());

                InPipe = null;
                OutPipe = null;
                InPipeBulk = null;
                OutPipeBulk = null;
            }

        }

        //all data processing happens on the background thread
        private void ProcessPipeInput(IUsbPipe pipe, UsbStatusCodes stat, byte[] data, uint size, TimeSpan timeStamp)
        {            
            // Copies exactly size bytes out of the pipe's array into a new stream and rewinds it.
            // A capacity of 64 is only a starting size and grows for larger reads.
            try
            {
                var buffer = new MemoryStream(64);
                //collect data items by the usb packet size received
                buffer.Write(data, 0, (int)size);
                buffer.Seek(0, SeekOrigin.Begin);

                OnNewData(pipe, buffer);
            }
            catch (Exception e)
            {
                ExceptionManager.LogException(new ApplicationException("Failed To Process USB Input For " + this.ToString() + " : ", e), System.Diagnostics.TraceEventType.Error);
            }
        }

        private void OnPipeStatusChanged(object sender, PipeStatusEventArgs e)
        {
            // Every pipe status change is reported as an Error carrying the event's exception
            // message.
            OnStatusChanged(new StatusChangedEventArgs(PanelState.Error, e.Exception.Message, null));
        }

        //write the data or buffer to a background inputQueue
        protected virtual void OnNewData(IUsbPipe pipe, MemoryStream data)
        {
            // don't process for disabled devices...
            if (_Disabled)
                return;

            // Hands the buffer to ProcessRead on the input queue, so parsing runs on the same
            // worker as writes.
            inputQueue.Invoke(readCallback, pipe, data);
        }

        //this method is called asynchronously on a background thread
        private void ProcessRead(IUsbPipe pipe, MemoryStream data)
        {
            // A block is handled in 64-byte steps. If a packet's declared size exceeds what
            // arrived on an interrupt pipe, the bytes are kept in packetBufferStream, and the next
            // block is appended before the header is read again from the start.
            var Stream = new BinaryReader(data);
            try
            {
                //still alive as data is still being sent
                Status_Normal = true;

                for (int i = 0; i < data.Length; i += 64)
                {
                    // Status_Normal was already set above on any data. Pulse checks it to decide
                    // whether the panel is still responding.
                    LastReadTime = TimeSpan.FromTicks(DateTime.UtcNow.Ticks).TotalSeconds;
                    Stream.BaseStream.Seek(i, SeekOrigin.Begin);
                    // When a partial packet is pending, the whole new block is added at its end,
                    // and reading restarts at the saved header.
                    if (packetBufferStream != null)
                    {
                        packetBufferStream.Seek(0, SeekOrigin.End);
                        packetBufferStream.Write(data.GetBuffer(), 0, (int)data.Length);
                        packetBufferStream.Seek(0, SeekOrigin.Begin);
                        Stream = new BinaryReader(packetBufferStream);
                    }

                    // A pending SendRaw takes every byte in the stream as its reply, skipping
                    // header parsing and dispatch.
                    if (waitHandle != null)
                    {
                        rawBuffer = Stream.ReadBytes((int)Stream.BaseStream.Length);
                        packetBufferStream = null;
                        waitHandle.Set();
                    }
                    else
                    {
                        PanelDefs.PanelPacketHeader packetHeader = ReadHeader(Stream);
                        packetHeader.CommandType &= 0x7f;     // mask out the resend flag if its there...

                        // PacketSize counts payload bytes after the four-byte header. For example,
                        // size 100 in a 64-byte block leaves only 60 payload bytes, so the block
                        // is kept and waits for more.
                        if (pipe.IsInterruptPipe() && packetHeader.PacketSize > (Stream.BaseStream.Length - 4))
                        {
                            packetBufferStream = new MemoryStream();
                            packetBufferStream.Write(((MemoryStream)Stream.BaseStream).GetBuffer(), 0, (int)Stream.BaseStream.Length);
                            Stream = null;
                        }
                        else
                        {
                            // Complete packets, and every packet from a non-interrupt pipe, are
                            // dispatched at once, and any kept partial data is discarded.
                            ProcessPacket(packetHeader, Stream);
                            packetBufferStream = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.LogException(new ApplicationException(string.Format("Failed To Process USB Input On Pipe {0} For {1}", PanelId, this.ToString()), ex), System.Diagnostics.TraceEventType.Error);
            }
            finally
            {
                if (Stream != null) Stream.Close();
            }
        }

        protected virtual void ProcessPacket(PanelDefs.PanelPacketHeader Header, BinaryReader Data)
        {
            // Identity replies chain: each handler sends the next request. GetVersion leads to
            // BootVersion, ChipRevision and ChipConfiguration, then SerialNumber, MACAddress and,
            // when HasIpAddress, IPAddress.
            switch (Header.CommandType)
            {
                // Commands without a case go to the registered filters. Only a command that no
                // filter accepts is reported as unexpected, with its byte shown in hex.
                default:
                    {
                        //process filters
                        if (ProcessFilters(Header, Data) == false)
                        {
                            OnStatusChanged(new StatusChangedEventArgs(PanelState.Error, $"{Header.CommandType:X} Received Unexpectedly", null));
                        }
                    }
                    break;

                case (byte)PanelDefs.PanelCommands.GetVersion:
                    // The finally keeps the chain going with a BootVersion request even if reading
                    // or parsing fails, though InfoChanged is then skipped.
                    try
                    {
                        // The payload is PacketSize bytes, and the version is taken up to its
                        // first zero byte.
                        _SoftwareVersion = ProcessVersionString(Data.ReadBytes(Header.PacketSize), 1);
                        SetPanelId(Header.PanelId);
                    }
                    finally
                    {
                        SendSimpleCommand(PanelDefs.PanelCommands.BootVersion);
                    }
                    OnInfoChanged();
                    break;

                case (byte)PanelDefs.PanelCommands.BootVersion:
                    _BootVersion = ProcessVersionString(Data.ReadBytes(Header.PacketSize), 1);
                    SendSimpleCommand(PanelDefs.PanelCommands.ChipRevision);
                    OnInfoChanged();
                    break;

                case (byte)PanelDefs.PanelCommands.ChipRevision:
                    _ChipRevision = Data.ReadByte();
                    SendSimpleCommand(PanelDefs.PanelCommands.ChipConfiguration);
                    OnInfoChanged();
                    break;

                case (byte)PanelDefs.PanelCommands.ChipConfiguration:
                    ProcessChipConfigurationReply(Data);
                    SendSimpleCommand(PanelDefs.PanelCommands.SerialNumber);
                    SendSimpleCommand(PanelDefs.PanelCommands.MACAddress);
                    if (HasIpAddress)
                    {
                        SendSimpleCommand(PanelDefs.PanelCommands.IPAddress);
                    }
                    break;

                case (byte)PanelDefs.PanelCommands.SerialNumber:
                    ProcessSerialNumberReply(Data);
                    OnInfoChanged();
                    break;

                case (byte)PanelDefs.PanelCommands.MACAddress:
                    ProcessMacAddressReply(Data);
                    OnInfoChanged();
                    break;

                case (byte)PanelDefs.PanelCommands.IPAddress:
                    ProcessIpAddressReply(Data);
                    OnInfoChanged();
                    break;

                // Poll replies refresh the panel id from the header, then let ProcessPollReply
                // clear NotResponding.
                case (byte)PanelDefs.PanelCommands.Poll:
                    SetPanelId(Header.PanelId);
                    ProcessPollReply(Data);
                    break;

                // After a reset the panel is asked for its version again, which restarts the whole
                // identity chain.
                case (byte)PanelDefs.PanelCommands.ResetInfo:
                    SetPanelId(Header.PanelId);
                    ProcessResetReport(Data);
                    RequestVersion();
                    break;

                case (byte)PanelDefs.PanelCommands.SetTime:
                    ProcessSetTime(Data);
                    break;

                // This is the same command byte SendToken writes. The reply's lives count is
                // checked against HardwareLock.
                case 78:
                    ProcessTokenReply(Header.PacketSize, Data);
                    break;

                case (byte)PanelDefs.PanelCommands.Error:
                    ProcessPipeMessages(Data);
                    break;

                case (byte)PanelDefs.PanelCommands.TemperatureAndFan:
                    ProcessAnalogSampleReply(Data);
                    break;

                case (byte)PanelDefs.PanelCommands.Control:
                    ProcessControlResponse(Data);
                    break;

                // no response packets
                case (byte)PanelDefs.PanelCommands.EchoOn:
                case (byte)PanelDefs.PanelCommands.EchoOff:
                    break;
            }
        }

   
        private void check_operation_complete(IUsbPipe pipeHandle)
        {
            _TransferCompleted.Set();
        }

        /// <summary>
        /// Header only, with size 0, so the packet is four bytes.
        /// </summary>
        internal void SendSimpleCommand(PanelDefs.PanelCommands Cmd)
        {
            var buffer = new MemoryStream(64);
            var stream = new BinaryWriter(buffer);
            ConstructPacketHeader(stream, (byte)Cmd, 0);
            WriteToPipe(buffer);
        }

        /// <summary>
        /// The header size is the data length; for example, two data bytes give 00 02 after the
        /// panel id and command.
        /// </summary>
        protected void SendCommand(PanelDefs.PanelCommands command, params byte[] data)
        {
            var buffer = new MemoryStream(64);
            var stream = new BinaryWriter(buffer);
            ConstructPacketHeader(stream, (byte)command, (ushort)data.Length);
            stream.Write(data);
            WriteToPipe(buffer);
        }

        /// <summary>
        /// The item byte follows the header but is not counted in its size. For example, itemId 3
        /// with two data bytes sends size 2 and three body bytes.
        /// </summary>
        protected void SendCommand(PanelDefs.PanelCommands command, int itemId, params byte[] data)
        {
            var buffer = new MemoryStream(64);
            var stream = new BinaryWriter(buffer);
            ConstructPacketHeader(stream, (byte)command, (ushort)data.Length);
            stream.Write((byte)itemId);
            stream.Write(data);
            WriteToPipe(buffer);
        }
        
        // As soon as we create one, we get our Version string
        public virtual void Start()
        {
            // Only starts the identity chain. Polling and token exchange come from calls to Pulse.
            RequestVersion();
        }

        public virtual void RequestVersion()
        {
            SendSimpleCommand(PanelDefs.PanelCommands.GetVersion);
        }

        // A 1HZ control message. The Firmware needs these to keep
        // control sums open, the Desk and Pod report status, so we can
        // update the status inidicator
        public void Poll()
        {
            // PollToken is a byte, so it wraps from 255 to 0. Header size 1 covers just this byte.
            PollToken++;
            MemoryStream buffer = new MemoryStream(64);
            BinaryWriter stream = new BinaryWriter(buffer);

            ConstructPacketHeader(stream, (byte)PanelDefs.PanelCommands.Poll, 1);
            stream.Write(PollToken);
            WriteToPipe(buffer);
        }

        public void EchoMode(bool On)
        {
            byte command = (byte)(On ? PanelDefs.PanelCommands.EchoOn : PanelDefs.PanelCommands.EchoOff);
            MemoryStream buffer = new MemoryStream(64);
            BinaryWriter stream = new BinaryWriter(buffer);
            ConstructPacketHeader(stream, command, 0);
            WriteToPipe(buffer);
        }

        /// <summary>
        /// The packet is queued between an EchoOn and an EchoOff command, in that order of calls.
        /// The command byte and data go out as given, under this panel's id.
        /// </summary>
        public void SendEcho(byte Command, byte[] Data)
        {
            MemoryStream Packet = new MemoryStream(64);
            var stream = new BinaryWriter(Packet);
            SendSimpleCommand(PanelDefs.PanelCommands.EchoOn);
            ConstructPacketHeader(stream, Command, (ushort)Data.Length);
            stream.Write(Data);
            WriteToPipe(Packet);
            SendSimpleCommand(PanelDefs.PanelCommands.EchoOff);
        }

        // SendRaw allows a control inidicator page to send any arbitrary message
        // to a panel for testing purposes ans reports back the response
        public byte[] SendRaw(byte[] data, int recieveTimeout)
        {
            try
            {
                // The data is written as is, with no header added, so the caller supplies the
                // whole packet.
                var Packet = new MemoryStream(64);
                var stream = new BinaryWriter(Packet);
                // waitHandle is set before the write is queued, so ProcessRead already routes the
                // reply to rawBuffer when it arrives.
                waitHandle = new ManualResetEvent(false);
                stream.Write(data);
                WriteToPipe(Packet);

                // Returns the raw reply, or null if none arrives within recieveTimeout
                // milliseconds. The finally clears both fields, so later input is parsed normally
                // again.
                if (waitHandle.WaitOne(recieveTimeout)) return rawBuffer;
                else return null;

            }
            finally
            {
                waitHandle = null;
                rawBuffer = null;
            }
        }

        // Some simple command helpers
        public void SetSerialNumber(int serialNumber)
        {
            // The set is followed by a read-back, so SerialNumber is refreshed from the panel's
            // own reply.
            SendCommand(PanelDefs.PanelCommands.SetSerialNumber, Int32ToBytes(serialNumber));
            SendSimpleCommand(PanelDefs.PanelCommands.SerialNumber);
        }

        public void SetIPAddress(int itemId, byte[] ipAddress, byte[] subnetMask, byte[] gatewayAddress)
        {
            // The payload is the three four-byte addresses, in the order ProcessIpAddressReply
            // reads them. The follow-up IPAddress command reads them back.
            SendCommand(PanelDefs.PanelCommands.SetIPAddress, itemId, ipAddress.Concat(subnetMask).Concat(gatewayAddress).ToArray());
            SendCommand(PanelDefs.PanelCommands.IPAddress, 0, new byte[0]);
        }

        public void ControlCommand(ControlCommands command, byte data)
        {
            // The body is two bytes, the control command and its value, after a header with size
            // 2.
            SendCommand(PanelDefs.PanelCommands.Control, new byte[] { (byte)command, data });
        }

        private static byte[] Int32ToBytes(int value)
        {
            // Decimal digits are parsed as hex nibbles, two per byte. For example, 1234 becomes
            // "00001234" and the bytes 00 00 12 34, which ProcessSerialNumberReply later shows as
            // "00001234".
            var hexString = value.ToString().PadLeft(8, '0');   //Int32 may be 9 digits long
            return Enumerable.Range(0, hexString.Length)
                     .Where(x => x % 2 == 0)
                     .Select(x => byte.Parse(hexString.Substring(x, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture))
                     .ToArray();
        }

        public virtual void RequestResend()
        {
            SendSimpleCommand(PanelDefs.PanelCommands.Resend);
        }

        public virtual void EnterBootMode()
        {
            SendSimpleCommand(PanelDefs.PanelCommands.EnterBoot);
        }

        public virtual void SendToken()
        {
            byte[] data;
            var buffer = new MemoryStream(64);
            var stream = new BinaryWriter(buffer);

            if (HardwareLock != null)
            {
                // GenerateToken supplies the payload, and the header carries command byte 78 with
                // the payload length. Without a HardwareLock nothing is sent.
                HardwareLock.GenerateToken(out data);
                ConstructPacketHeader(stream, 78, (ushort)data.Length);
                stream.Write(data);
                WriteToPipe(buffer);
            }
        }

        public virtual void Pulse()
        {
            // The post-decrement means the body runs when LiveCount was already 0, once every 101
            // calls, after which it is set back to 100.
            if (LiveCount-- == 0)
            {
                // Status_Normal is cleared each cycle and set again by any received data or poll
                // reply. It is still false here only if nothing arrived during a whole cycle. The
                // flag check raises the event once, until a poll reply clears NotResponding.
                if (!Status_Normal && ((state & PanelState.NotResponding) == 0))
                {
                    SetStatus(PanelState.NotResponding);
                    OnStatusChanged(new StatusChangedEventArgs(state, "Panel stopped responding...", null));
                }

                Status_Normal = false;
                Poll();

                // Validate the hardware lock has not been tampered with and adjust the user licence accordingly
                if (!_Disabled && HardwareLock != null)
                {
                    // A token is sent once KeepAliveCounter drops below zero, then a new interval
                    // is drawn. A lives count that changed since the last send and is below
                    // MaxLives is reported as a lost token.
                    if (HardwareLock.Lives > 0)
                    {
                        if (KeepAliveCounter < 0)
                        {
                            if (HardwareLock.Lives != LastKnownLives && HardwareLock.Lives < HardwareLock.MaxLives)
                            {
                                OnStatusChanged(new StatusChangedEventArgs(PanelState.Error, "Token Lost, Device Disables ...", null));
                            }
                            LastKnownLives = HardwareLock.Lives;
                            SendToken();
                            KeepAliveCounter = HardwareLock.NewTimeInterval();
                        }
                        else KeepAliveCounter--;
                    }
                    else
                    {
                        // Once set, DoWrite and OnNewData do nothing and this branch does not run
                        // again. Nothing in this class clears the flag.
                        _Disabled = true;
                        OnStatusChanged(new StatusChangedEventArgs(PanelState.Error, "Licence has expired - panel disabled", null));
                    }
                }

                LiveCount = 100;
            }
        }

        public virtual void Reset()
        {
            if (Device != null)
            {
                // Both success paths dispose this panel, so it is closed after a reset or suspend.
                if (Device.Reset())
                {
                    OnStatusChanged(new StatusChangedEventArgs(PanelState.Normal, "Usb Device Successfully Reset", null));
                    this.Dispose();
                }
                else
                {
                    OnStatusChanged(new StatusChangedEventArgs(PanelState.Error, "Failed To Reset The Usb Device", null));
                }
            }
        }

        public void Suspend()
        {
            if (Device != null)
            {
                if (Device.Suspend())
                {
                    OnStatusChanged(new StatusChangedEventArgs(PanelState.Normal, "Usb Device Entering Power Suspend", null));
                    this.Dispose();
                }
                else
                {
                    OnStatusChanged(new StatusChangedEventArgs(PanelState.Error, "Failed To Enter Power Suspend", null));
                }
            }
        }
       

        /// <summary>
        /// Runs on the input queue. NotResponding is cleared and Normal reported only when the flag
        /// was set, so a healthy panel gets no event per poll.
        /// </summary>
        protected virtual void ProcessPollReply(BinaryReader Data)
        {
            Status_Normal = true;
            if ((state & PanelState.NotResponding) != 0)
            {
                ClearStatus(PanelState.NotResponding);
                OnStatusChanged(new StatusChangedEventArgs(PanelState.Normal, "Panel Responding...", null));
            }
        }
      
        private void ProcessResetReport(BinaryReader data)
        {
            // One byte is cast straight to the condition enum, so values outside its named members
            // pass through unchanged.
            PanelDefs.ResetConditions Condition = (PanelDefs.ResetConditions)data.ReadByte();
            RaiseResetReport(new ResetEventArgs(Condition));
        }

        protected void ProcessSetTime(BinaryReader Data)
        {
        }

        private void ProcessPipeMessages(BinaryReader data)
        {
            byte Level = data.ReadByte();
            byte Error = data.ReadByte();

            // Whatever follows the level and error bytes is shown as spaced hex; for example,
            // bytes 0A 1B become "0A 1B".
            var MessageData = data.ReadBytes((int)(data.BaseStream.Length - data.BaseStream.Position));

            OnStatusChanged(new StatusChangedEventArgs(PanelState.Error, string.Format(
                "Level: {0}: Error {1}: Message: {2}", Level, Error, Regex.Replace(BitConverter.ToString(MessageData), "-", " "))
                , null));
        }

        private void ProcessAnalogSampleReply(BinaryReader data)
        {
            Temperature = data.ReadByte();
            // ReadInt16 is little-endian, and NetworkToHostOrder swaps it on a little-endian host,
            // so bytes 01 02 give 258.
            FanSpeed = IPAddress.NetworkToHostOrder(data.ReadInt16());
        }

        private void ProcessControlResponse(BinaryReader Data)
        {
            // Arguments are evaluated left to right, so the first payload byte is the second
            // constructor argument and the next byte the third.
            var item = new PanelItemValue(PanelId, Data.ReadByte(), Data.ReadByte());
            OnControlResponse(item);
        }

        //StringResponse = 0x4c, - main firmware string is returned
        public static string ProcessVersionString(byte[] versionData, int parts)
        {
            return ProcessVersionString(versionData, 0, parts);
        }

        public static string ProcessVersionString(byte[] VersionData, int start, int parts)
        {
            Encoding Utf7 = new UTF7Encoding();
            int i;

            // Scans from start, turning zero bytes into spaces, and stops at the parts-th zero.
            // For example, "1.2", a zero, "abc", a zero gives "1.2" with parts 1 and "1.2 abc"
            // with parts 2. The input array is changed in place.
            for (i = start; i < VersionData.Length; i++)
            {
                if (VersionData[i] == 0)
                {
                    VersionData[i] = (byte)' ';
                    if (parts <= 1) break;

                    parts--;
                }
            }

            return Utf7.GetString(VersionData).Substring(start, i - start).Replace('\0', ' ').Replace('\u00ff'.ToString(), "");
        }

        private void ProcessTokenReply(int size, BinaryReader Data)
        {
            byte newLives = 0x00;
            ushort newNumber = 0x0000;

            // Lives is the first byte, and the second byte is skipped. The UInt16 that follows is
            // read little-endian, unlike the big-endian header size, and stays 0 when the payload
            // is two bytes or fewer.
            newLives = Data.ReadByte();
            Data.ReadByte();
            if (size > 2)
                newNumber = Data.ReadUInt16();


            // Only a failed validation is reported; a good token raises nothing.
            if (!HardwareLock.ValidateLives(newLives, newNumber))
            {
                OnStatusChanged(new StatusChangedEventArgs(PanelState.Error, "Panel Token Incorrect", null));
            }
        }

        private void ProcessChipConfigurationReply(BinaryReader Data)
        {
            // A checksum failure is reported with NotResponding in the event arguments but does
            // not set the state flag. The caller still sends the serial and address requests.
            var revisionData = Data.ReadBytes(ChipConfigurationLength);
            if (!ValidateChipConfiguration(revisionData))
            {
                OnStatusChanged(new StatusChangedEventArgs(PanelState.NotResponding, "Chip checksum failure", null));
            }
        }

        protected virtual bool ValidateChipConfiguration(byte[] revisionData)
        {
            int checksum = 0;
            // Each byte is added with its position plus one. With the default offset 0 and length
            // 14, the positions add 1 to 14, or 105, so the bytes themselves must sum to 765 to
            // reach 870.
            for (int i = ChipConfigurationOffset; i < ChipConfigurationLength; i++)
            {
                checksum += revisionData[i] + (i + 1);  // index + 1 because the firmware includes the packets starting at the 5th byte of the payload (3 header bytes + checksum byte)
            }
            return (checksum == ChipConfigurationChecksum);
        }

        /// <summary>
        /// Subclasses override these three together to match their own configuration block.
        /// </summary>
        public virtual int ChipConfigurationChecksum { get { return 870; } }
        public virtual int ChipConfigurationOffset { get { return 0; } }
        public virtual int ChipConfigurationLength { get { return 14; } }

        private void ProcessSerialNumberReply(BinaryReader Data)
        {
            var serialNumber = Data.ReadBytes(4);
            // Four bytes become eight hex digits with no separators; for example, 00 12 34 56
            // gives "00123456".
            SerialNumber = BitConverter.ToString(serialNumber).Replace("-", "");
        }

        private void ProcessMacAddressReply(BinaryReader Data)
        {
            var MACAddress = Data.ReadBytes(6);
            // Six bytes in dash-separated hex, such as "00-1A-2B-3C-4D-5E".
            this.MACAddress = BitConverter.ToString(MACAddress);
        }

        private void ProcessIpAddressReply(BinaryReader Data)
        {
            // The leading flags byte is read only to move past it, and three four-byte addresses
            // follow.
            var flags = Data.ReadByte();
            IpAddress = new IPAddress(Data.ReadBytes(4));
            SubnetMask = new IPAddress(Data.ReadBytes(4));
            GatewayAddress = new IPAddress(Data.ReadBytes(4));
        }


        internal DateTime ReadPanelTime(BinaryReader data)
        {
            // DateTime.MinValue is 1 January of year 1, so adding 1999 years makes the base 1
            // January 2000. For example, year, month and day bytes 24, 3 and 15 give 15 March 2024
            // after both one-based corrections.
            DateTime time = DateTime.MinValue;
            time = time.AddYears(1999);
            time = time.AddYears(data.ReadByte());
            time = time.AddMonths(data.ReadByte());
            // Month arrives 1-based and was added to 1 January, so one is taken back before the
            // day is added.
            time = time.AddMonths(-1);
            time = time.AddDays(data.ReadByte());
            data.ReadByte();                                    // dummy, weekday is not readable from system time
            time = time.AddHours(data.ReadByte());
            time = time.AddMinutes(data.ReadByte());
            time = time.AddSeconds(data.ReadByte());
            // The eighth byte, which WritePanelTime sends as 0, is skipped.
            data.ReadByte();
            // Day arrives 1-based and was added to the first of the month, so one is taken back.
            time = time.AddDays(-1);
            return time;
        }

        protected void WritePanelTime(BinaryWriter data, DateTime time)
        {
            // The year is stored as an offset from 2000 in one byte, matching ReadPanelTime's
            // base. Month and day go out one-based, and DayOfWeek counts Sunday as 0.
            data.Write((byte)(time.Year - 2000));
            data.Write((byte)time.Month);
            data.Write((byte)time.Day);
            data.Write((byte)time.DayOfWeek);
            data.Write((byte)time.Hour);
            data.Write((byte)time.Minute);
            data.Write((byte)time.Second);
            data.Write((byte)0);
        }

        protected void SynchronisePanelTime()
        {
            var Packet = new MemoryStream(64);
            var stream = new BinaryWriter(Packet);

            // Header size 8 matches the eight bytes WritePanelTime writes, and local time is sent.
            ConstructPacketHeader(stream, (byte)PanelDefs.PanelCommands.SetTime, 8);
            WritePanelTime(stream, DateTime.Now);
            WriteToPipe(Packet);
        }

        protected void RegisterMessageFilter(PanelDefs.PanelCommands command, IMessageFilter filter)
        {
            // Dictionary.Add throws ArgumentException if the command already has a filter, so each
            // command takes one filter.
            filterDictionary.Add(command, filter);
        }

        protected bool ProcessFilters(PanelDefs.PanelPacketHeader header, BinaryReader data)
        {
            bool result = false;
            IMessageFilter filter;

            // The command byte is cast to the enum without checks. A command with no filter
            // returns false, and ProcessPacket then reports it.
            if (filterDictionary.TryGetValue((PanelDefs.PanelCommands)header.CommandType, out filter))
            {
                result |= filter.ProcessPacket(header, data);
            }
            return result;
        }
    }
}
