/*
 * Drives a two-port USB DMX panel that also carries RDM and MIDI traffic, on top of
 * FaderKeyPanelUsb's packet I/O. Outgoing DMX takes two steps: SetDmx merges each stream's data
 * into a per-port DmxMuxer under a lock and signals a background thread; that thread then gathers
 * the changed address range of every muxer and writes it out in fixed-size chunks. Incoming
 * packets arrive through ProcessPacket, which routes each command to a handler; the handlers parse
 * the payload and raise events such as DmxInput, RdmData, RdmDeviceFound and the MIDI events. MIDI
 * input is kept in midiCommandBuffer between calls, so a message split across USB packets is
 * completed by the next one. RDM sends wait on per-port discovery events that StartDiscovery
 * resets and discovery status replies set again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Weltezo.Branolia.UsbExpert;
using Weltezo.Branolia.UsbExpert.Dmx;
using Weltezo.Branolia.UsbExpert.Midi;
using Weltezo.General.ExceptionHandling;
using Weltezo.UsbExpert.Dmx;
using Weltezo.UsbExpert.Panels;
using Weltezo.UsbExpert.Properties;

namespace Weltezo.UsbExpert
{
    /// <summary>
    /// Concrete panels supply the RDM and synchronization endpoint ids; the DMX, MIDI and control
    /// endpoints are fixed below.
    /// </summary>
    abstract class DmxPanelUsb : FaderKeyPanelUsb
    {
        public const UInt16 PanelPid = 0x0160;
        /// <summary>
        /// Runs DmxUpdate until Dispose clears DmxUpdateThreadRun and wakes it.
        /// </summary>
        private Thread DmxUpdateThread;
        // flag to stop update thread
        private Boolean DmxUpdateThreadRun;
        /// <summary>
        /// One muxer per 1-based port id, created on first use by SetDmx or SetMergeMethod; every
        /// access holds a lock on this dictionary, because the update thread reads it while callers
        /// write.
        /// </summary>
        private Dictionary<Int32, DmxMuxer> PortMux = new Dictionary<Int32, DmxMuxer>();
        /// <summary>
        /// Signalled by SetDmx, SetMergeMethod and Dispose; as an auto-reset event, several Sets
        /// before the thread wakes collapse into one pass.
        /// </summary>
        AutoResetEvent dmxUpdate = new AutoResetEvent(false);
        /// <summary>
        /// Signalled by PulseDmx for port 1 only; each wake sends one sync packet.
        /// </summary>
        AutoResetEvent dmxSync = new AutoResetEvent(false);
        /// <summary>
        /// Holds MIDI bytes left over from the previous ProcessMidiData call that did not yet form
        /// a whole message; ProcessMidiData replaces the stream each time.
        /// </summary>
        protected MemoryStream midiCommandBuffer = new MemoryStream();
        /// <summary>
        /// Keys into the inherited Events list, one per event below, so only events that have
        /// subscribers take storage.
        /// </summary>
        private static readonly object DmxInputEvent = new object();
        private static readonly object RdmDataEvent = new object();
        private static readonly object RdmDeviceFoundEvent = new object();
        private static readonly object NewMidiCommandEvent = new object();
        private static readonly object NewMidiDataEvent = new object();
        private static readonly object NewMidiTimecodeEvent = new object();
        private static readonly object NewMidiOutTimecodeEvent = new object();
        /// <summary>
        /// These four ids are compared with each pipe's EndpointId in BindToPipe to decide which
        /// property stores the pipe.
        /// </summary>
        public abstract Int32 InEndpointRdm { get; }
        public abstract Int32 OutEndpointRdm { get; }
        public abstract Int32 OutEndpointSynchonization { get; }
        public abstract Int32 InEndpointSynchonization { get; }
        public event PanelItemEventHandler<DmxData> DmxInput
        {
            add { Events.AddHandler(DmxInputEvent, value); }
            remove { Events.RemoveHandler(DmxInputEvent, value); }
        }
        // event that allows the panel to tell anyone who cares that dmx input has been received
        protected void OnDmxInput(DmxData data)
        {
            // Handlers run synchronously on whichever thread called ProcessPacket.
            PanelItemEventHandler<DmxData> handler = Events[DmxInputEvent] as PanelItemEventHandler<DmxData>;
            if (handler != null)
            {
                handler(data);
            }
        }
        public event PanelItemEventHandler<DmxData> RdmData
        {
            add { Events.AddHandler(RdmDataEvent, value); }
            remove { Events.RemoveHandler(RdmDataEvent, value); }
        }
        // event that allows the panel to tell anyone who cares that RDM data has been received
        protected void OnRdmData(DmxData data)
        {
            PanelItemEventHandler<DmxData> handler = Events[RdmDataEvent] as PanelItemEventHandler<DmxData>;
            if (handler != null)
            {
                handler(data);
            }
        }

        public event PanelItemsEventHandler<RdmDeviceValue> RdmDeviceFound
        {
            add { Events.AddHandler(RdmDeviceFoundEvent, value); }
            remove { Events.RemoveHandler(RdmDeviceFoundEvent, value); }
        }
        // event that allows the panel to tell anyone who cares that RDM devices have been found
        protected void OnRdmDeviceFound(List<RdmDeviceValue> data)
        {
            PanelItemsEventHandler<RdmDeviceValue> handler = Events[RdmDeviceFoundEvent] as PanelItemsEventHandler<RdmDeviceValue>;
            if (handler != null)
            {
                handler(data);
            }
        }


        public event PanelItemEventHandler<MidiCommand> NewMidiCommand
        {
            add { Events.AddHandler(NewMidiCommandEvent, value); }
            remove { Events.RemoveHandler(NewMidiCommandEvent, value); }
        }
        // event that allows the panel to tell anyone who cares that midi data has been received
        protected void OnNewMidiCommand(MidiCommand e)
        {
            // Unlike the DMX and RDM events, the MIDI events run every subscriber asynchronously
            // on the thread pool, so handlers for consecutive messages may run at the same time
            // and finish out of order.
            PanelItemEventHandler<MidiCommand> handler = Events[NewMidiCommandEvent] as PanelItemEventHandler<MidiCommand>;
            if (handler != null)
            {
                // BeginInvoke takes a single target, so each subscriber is started on its own.
                foreach (PanelItemEventHandler<MidiCommand> target in handler.GetInvocationList())
                {
                    target.BeginInvoke(e, null, null);
                }
            }
        }
        public event PanelItemEventHandler<MidiData> NewMidiData
        {
            add { Events.AddHandler(NewMidiDataEvent, value); }
            remove { Events.RemoveHandler(NewMidiDataEvent, value); }
        }
        // event that allows the panel to tell anyone who cares that midi data has been received
        protected void OnNewMidiData(MidiData e)
        {
            PanelItemEventHandler<MidiData> handler = Events[NewMidiDataEvent] as PanelItemEventHandler<MidiData>;
            if (handler != null)
            {
                foreach (PanelItemEventHandler<MidiData> target in handler.GetInvocationList())
                {
                    target.BeginInvoke(e, null, null);
                }
            }
        }
        public event PanelItemEventHandler<MidiTimeInformation> NewMidiTimecode
        {
            add { Events.AddHandler(NewMidiTimecodeEvent, value); }
            remove { Events.RemoveHandler(NewMidiTimecodeEvent, value); }
        }
        // event that allows the panel to tell anyone who cares that midi time has been received
        protected void OnNewMidiTimecode(MidiTimeInformation e)
        {
            PanelItemEventHandler<MidiTimeInformation> handler = Events[NewMidiTimecodeEvent] as PanelItemEventHandler<MidiTimeInformation>;
            if (handler != null)
            {
                foreach (PanelItemEventHandler<MidiTimeInformation> target in handler.GetInvocationList())
                {
                    target.BeginInvoke(e, null, null);
                }
            }
        }
        public event PanelItemEventHandler<MidiTimeInformation> NewMidiOutTimecode
        {
            add { Events.AddHandler(NewMidiOutTimecodeEvent, value); }
            remove { Events.RemoveHandler(NewMidiOutTimecodeEvent, value); }
        }
        // event that allows the panel to tell anyone who cares that the outgoing midi time has changed
        protected void OnNewMidiOutTimecode(MidiTimeInformation e)
        {
            PanelItemEventHandler<MidiTimeInformation> handler = Events[NewMidiOutTimecodeEvent] as PanelItemEventHandler<MidiTimeInformation>;
            if (handler != null)
            {
                foreach (PanelItemEventHandler<MidiTimeInformation> target in handler.GetInvocationList())
                {
                    target.BeginInvoke(e, null, null);
                }
            }
        }

        /// <summary>
        /// The update thread is started before the port list and discovery events exist; this is
        /// harmless because it only touches PortMux.
        /// </summary>
        public DmxPanelUsb()
        {
            Name = "Weltezo ACW Expert";
            TimecodeTime.TimeChanged += new EventHandler(TimecodeTime_TimeChanged);
            TimecodeGenerator.NewMidiFrame += new MidiTimecodeGenerator.MidiFrameHandler(TimecodeGenerator_NewMidiFrame);
            TimecodeGenerator.TimeChanged += new EventHandler(TimecodeGenerator_TimeChanged);

            DmxUpdateThread = new Thread(DmxUpdate);
            DmxUpdateThread.Name = "CommThread";
            DmxUpdateThreadRun = true;
            DmxUpdateThread.Start();

            stdPortDiscovery = new ManualResetEvent[DmxPorts];
            // Port 0 asks for every port; the reply updates whichever DmxPortStatus entries exist
            // when it arrives.
            RequestPortState(0);
            for (Int32 port = 0; port < DmxPorts; port++)
            {
                // Status entries use 1-based ItemIds, matching the port numbers the device
                // reports.
                DmxPortStatus.Add(new DmxPortInformation() { ItemId = port + 1 });
                // Discovery events start signalled, so SendRdm does not block until StartDiscovery
                // resets one.
                stdPortDiscovery[port] = new System.Threading.ManualResetEvent(true);
            }
        }
        public override void Dispose()
        {
            if (!isDisposed)
            {
                TimecodeGenerator.Dispose();
                // Setting dmxUpdate makes WaitAny return; the thread runs one more UpdateDmx pass,
                // sees the cleared flag and leaves the loop.
                if (DmxUpdateThread.IsAlive)
                {
                    DmxUpdateThreadRun = false;
                    dmxUpdate.Set(); // wake it up; it will terminate
                }
            }
            base.Dispose();
        }

        public override PanelRoles Roles
        {
            get { return PanelRoles.Keypad | PanelRoles.CueStack | PanelRoles.DmxPort; }
        }

        public override Int32 PanelType
        {
            get { return 0x80; }
        }

        // endpoints
        public override Int32 InEndpoint
        {
            // By USB endpoint addressing, the 0x80 bit marks an IN endpoint, so 0x82 and 0x81 are
            // the device-to-host twins of 0x02 and 0x01.
            get { return 0x82; }
        }
        public override Int32 OutEndpoint
        {
            get { return 0x02; }
        }
        public override Int32 InEndpointBulk
        {
            get { return 0x81; }
        }
        public override Int32 OutEndpointBulk
        {
            get { return 0x01; }
        }

        // setup
        public override Int32 DmxPorts
        {
            // Fixed at two ports; the constructor sizes DmxPortStatus and stdPortDiscovery from
            // this value.
            get { return 2; }
        }
        private List<DmxPortInformation> dmxPortStatus = new List<DmxPortInformation>();
        /// <summary>
        /// Filled in the constructor and updated in place by port-state replies; callers get the
        /// live list, not a copy.
        /// </summary>
        public List<DmxPortInformation> DmxPortStatus
        {
            get { return dmxPortStatus; }
        }

        /// <summary>
        /// startAddress is a 1-based DMX address and is turned into a 0-based offset for the muxer,
        /// so address 1 writes dmxData[0] into slot 0.
        /// </summary>
        public void SetDmx(Guid streamId, Int32 portId, Int32 startAddress, Byte[] dmxData, Int32 priority)
        {
            lock (PortMux)
            {
                DmxMuxer mx;
                if (!PortMux.TryGetValue(portId, out mx))
                {
                    mx = new Weltezo.UsbExpert.Dmx.DmxMuxer();
                    PortMux[portId] = mx;
                }
                mx.MergeDmx(streamId, priority, startAddress - 1, dmxData);
            }
            // Signalled after the lock is released, so the woken thread can take the lock at once.
            dmxUpdate.Set();
        }
        public void PulseDmx( Guid streamId, Int32 portId)
        {
            // Only port 1 drives the synchronization pulse; any other portId does nothing.
            if (portId == 1)
            {
                dmxSync.Set();
            }
        }
        public void SetPortStateTx(Int32 PortId, Byte FrameCount, Int16 FrameSize, Int16 ListenTime)
        {
            MemoryStream packet = new MemoryStream(64);
            BinaryWriter writer = new BinaryWriter(packet);
            // The size field 7 counts the sub-command, port and frame-count bytes plus the two
            // big-endian 16-bit values.
            ConstructPacketHeader(writer, 0x59, 7);
            writer.Write((Byte)2);
            writer.Write((Byte)PortId);
            writer.Write(FrameCount);
            writer.Write(System.Net.IPAddress.HostToNetworkOrder(FrameSize));
            writer.Write(System.Net.IPAddress.HostToNetworkOrder(ListenTime));
            WriteToPipe(packet);
            // The 25 ms pause gives the device time to apply the setting before the state is read
            // back; the caller is blocked for that time.
            Thread.Sleep(25);
            RequestPortState(PortId);
        }
        public void RequestPortState(Int32 portId)
        {
            MemoryStream packet = new MemoryStream(64);
            BinaryWriter writer = new BinaryWriter(packet);
            // Size 2 covers the sub-command byte and the port byte; the answer arrives later as a
            // DmxControl packet.
            ConstructPacketHeader(writer, 0x59, 2);
            writer.Write((Byte)11);
            writer.Write((Byte)portId);
            WriteToPipe(packet);
        }
        private void SendDmxControlWithInt16Value(PanelDefs.DmxControls controlType, Int32 port, Int16 value)
        {
            MemoryStream packet = new MemoryStream(64);
            BinaryWriter writer = new BinaryWriter(packet);
            // Size 4 is the control byte, the port byte and one big-endian Int16.
            ConstructPacketHeader(writer, 0x59, 4);
            writer.Write((Byte)controlType);
            writer.Write((Byte)port);
            writer.Write(System.Net.IPAddress.HostToNetworkOrder(value));
            WriteToPipe(packet);
        }
        public void SetBreakLength(Int32 PortId, Int16 Length)
        {
            MemoryStream packet = new MemoryStream(64);
            BinaryWriter writer = new BinaryWriter(packet);
            // Lengths under 88 are ignored and nothing is sent.
            if (Length >= 88)
            {
                ConstructPacketHeader(writer, 0x59, 4);
                writer.Write((Byte)5);
                writer.Write((Byte)PortId);
                // Worked example: Length 88 gives (88 - 20) * 3 / 2 = 102, then 65536 - 102 =
                // 65434, which the Int16 cast stores as -102 and which is sent as bytes FF 9A.
                Length = (Int16)(65536 - (Length - 20) * 3 / 2);
                writer.Write(System.Net.IPAddress.HostToNetworkOrder(Length));
                WriteToPipe(packet);
            }
        }
        public void SetMarkAfterBreakLength(Int32 PortId, Int16 Length)
        {
            MemoryStream packet = new MemoryStream(64);
            BinaryWriter writer = new BinaryWriter(packet);
            // Lengths under 44 are ignored and nothing is sent.
            if (Length >= 44)
            {
                ConstructPacketHeader(writer, 0x59, 4);
                writer.Write((Byte)6);
                writer.Write((Byte)PortId);
                // Worked example: Length 44 gives (44 - 40) * 3 / 2 = 6, then 65536 - 6 = 65530,
                // stored as -6 and sent as FF FA.
                Length = (Int16)(65536 - (Length - 40) * 3 / 2);
                writer.Write(System.Net.IPAddress.HostToNetworkOrder(Length));
                WriteToPipe(packet);
            }
        }
        public void SetExtraStopBit(Int32 PortId, Int16 Value)
        {
            MemoryStream packet = new MemoryStream(64);
            BinaryWriter writer = new BinaryWriter(packet);
            ConstructPacketHeader(writer, 0x59, 3);
            writer.Write((Byte)10);
            writer.Write((Byte)PortId);
            // Only the low byte of Value is sent.
            writer.Write((Byte)Value);
            WriteToPipe(packet);
        }

        public void SetMergeMethod(Int32 portId, DmxMergeMethod type)
        {
            lock (PortMux)
            {
                DmxMuxer mx;
                if (!PortMux.TryGetValue(portId, out mx))
                {
                    mx = new Weltezo.UsbExpert.Dmx.DmxMuxer();
                    PortMux[portId] = mx;
                }
                mx.MergeType = type;
            }
            // Wakes the update thread so any output change caused by the new merge method is sent.
            dmxUpdate.Set();
        }
        #region Dmx/Rdm handling
        protected void DmxUpdate()
        {
            WaitHandle[] stuffToDo = new WaitHandle[] {dmxUpdate, dmxSync};
            while (DmxUpdateThreadRun)
            {
                // If both events are signalled, WaitAny reports the lower index and resets only
                // that event, so a data update runs first and the sync stays pending for the next
                // loop.
                switch (WaitHandle.WaitAny(stuffToDo))
                {
                    case 0:
                        // SetDmx calls that land during this pause are picked up by the same pass,
                        // because the muxer output is read only after it.
                        Thread.Sleep(1);
                        UpdateDmx();
                        break;
                    case 1:
                        SendDmxSync();
                        break;
                }
            }
        }
        /// <summary>
        /// Runs only on the update thread.
        /// </summary>
        protected virtual void UpdateDmx()
        {
            MemoryStream packet = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(packet);

            lock (PortMux)
            {
                // Each changed range on each port becomes one or more chunks appended to a single
                // stream, and everything is sent in one write.
                foreach (KeyValuePair<Int32, DmxMuxer> pair in PortMux)
                {
                    if (pair.Value.Output.Changed)
                    {
                        Int32 startAddress = pair.Value.Output.FirstChangedAddress;
                        Int32 endAddress = pair.Value.Output.LastChangedAddress;
                        Byte[] dmxBuffer = pair.Value.Output.DmxData;
                        // Example: changes at offsets 0..99 give a first chunk of 59 bytes
                        // (0..58), which returns 59, and a second chunk of 41 bytes plus 18 bytes
                        // of padding, which returns 100 and ends the loop.
                        while (startAddress <= endAddress)
                        {
                            // Grows the stream by 64 bytes before each chunk; the writer still
                            // writes from the current position.
                            packet.SetLength(packet.Length + 64);
                            startAddress = ConstructDmxPacket(pair.Key, startAddress, endAddress, dmxBuffer, writer);
                        }
                    }
                    // Change tracking is cleared on every muxer, changed or not, so the next pass
                    // sees only later changes.
                    pair.Value.Output.ResetChanges();
                }
            }
            WriteToPipe(packet);
        }
        protected virtual void SendDmxSync()
        {
            // Without a bound synchronization output pipe, the pulse is dropped.
            if (!(SynchronizationOutPipe == null))
            {
                MemoryStream packet = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(packet);
                // The sync packet is a bare header with 0xffff in its size field and no payload.
                ConstructPacketHeader(writer, 0x80, 0xffff);
                WriteToPipe(SynchronizationOutPipe, packet);
            }
        }
        /// <summary>
        /// Writes one chunk of at most 59 bytes, always padded to 59 so every chunk is the same
        /// size, and returns the offset where the next chunk starts.
        /// </summary>
        protected virtual Int32 ConstructDmxPacket(Int32 PortId, Int32 StartOffset, Int32 EndOffset, Byte[] Data, BinaryWriter Packet)
        {
            Int32 length;
            Byte[] placeHolder = new Byte[60];
            length = EndOffset - StartOffset + 1;
            if (length > 59)
            {
                length = 59;
            }

            PanelDefs.PanelCommands command;
            switch (PortId)
            {
                case 1:
                    command = PanelDefs.PanelCommands.SendDmxA;
                    break;
                case 2:
                    command = PanelDefs.PanelCommands.SendDmxB;
                    break;
                default:
                    // Any port other than 2 goes out as port A.
                    command = PanelDefs.PanelCommands.SendDmxA;
                    break;
            }
            // In this command the header's size field holds the 1-based start address of the chunk
            // rather than a byte count.
            ConstructPacketHeader(Packet, (Byte)command, (UInt16)(StartOffset + 1));
            Packet.Write((Byte)length);
            Packet.Write(Data, StartOffset, length);
            if (length < 59)
            {
                Packet.Write(placeHolder, 0, 59 - length);
            }
            return StartOffset + length;
        }

        /// <summary>
        /// Commands not handled here are passed to the base class.
        /// </summary>
        protected override void ProcessPacket(PanelDefs.PanelPacketHeader Header, BinaryReader Data)
        {
            switch ((PanelDefs.PanelCommands)Header.CommandType)
            {
                case PanelDefs.PanelCommands.SendDmxA:
                    DmxPacketReceived(1, Header.PacketSize, Data);
                    break;
                case PanelDefs.PanelCommands.SendDmxB:
                    DmxPacketReceived(2, Header.PacketSize, Data);
                    break;

                case PanelDefs.PanelCommands.DmxControl:
                    DmxControlPacketReceived(Header.PacketSize, Data);
                    break;
                case PanelDefs.PanelCommands.SendMidi:
                    ProcessMidiData(Header.PacketSize, Data, LastReadTime);
                    break;
                case PanelDefs.PanelCommands.RdmDiscovery:
                    RdmDiscoveryStatusPacket(Header.PacketSize, Data);
                    break;
                case PanelDefs.PanelCommands.RdmDeviceFound:
                    RdmGotNewDevice(Header.PacketSize, Data);
                    break;
                case PanelDefs.PanelCommands.RdmData:
                    RdmPacketReceived(Header.PacketSize, Data);
                    break;
                case PanelDefs.PanelCommands.RdmError:
                    RdmError(Header.PacketSize, Data);
                    break;
                case PanelDefs.PanelCommands.DmxSynchronize:
                    DmxSynchronizeError(Header.PacketSize, Data);
                    break;
                default:
                    base.ProcessPacket(Header, Data);
                    break;
            }
        }
        private void DmxPacketReceived(Int32 DmxPort, Int32 PacketLength, BinaryReader Data)
        {
            // PacketSize carries both a port offset and a count: each full 513 adds one to the
            // port. For example, SendDmxA with PacketSize 600 becomes port 2 with remainder 87.
            DmxPort += PacketLength / 513;
            PacketLength %= 513;
            // The bytes read are counted by the first payload byte, not by PacketLength; the
            // remainder is only passed to DmxData.
            OnDmxInput(new DmxData(PanelId, DmxPort, PacketLength, Data.ReadBytes(Data.ReadByte()), this.LastReadTime));
        }

        private void DmxControlPacketReceived(Int32 PacketLength, BinaryReader data)
        {

            Byte port;

            PanelDefs.DmxControls control = (PanelDefs.DmxControls)data.ReadByte();
            // Only port-state replies are handled; other control codes are ignored and their
            // payload is left unread.
            switch (control)
            {
                case PanelDefs.DmxControls.RequestPortState:
                    port = data.ReadByte();
                    // Entries are updated only when the payload has more than one byte per known
                    // port plus one. With two ports, PacketLength must be at least 4.
                    if (DmxPortStatus.Count < PacketLength - 1)
                    {
                        foreach (DmxPortInformation status in DmxPortStatus)
                        {
                            // With port 0, each entry in list order takes the next byte; otherwise
                            // only the matching entry takes one. A nonzero byte means output.
                            if ((port == 0 || status.ItemId == port))
                            {
                                status.Direction = (data.ReadByte() != 0) ? PortDirections.Output : PortDirections.Input;
                            }
                        }
                    }
                    break;
            }
        }
        private void RdmError(Int32 PacketLength, BinaryReader Data)
        {
            // The first payload byte is skipped.
            Data.ReadByte();
            PanelDefs.RdmErrorReasons reason = (PanelDefs.RdmErrorReasons)Data.ReadByte();
            Byte errorCount = Data.ReadByte();
            OnStatusChanged(new Panels.StatusChangedEventArgs(PanelBase.PanelState.Error, "RDM: " + reason.ToString() + ", error count: " + errorCount.ToString()));
        }
        private void DmxSynchronizeError(Int32 PacketLength, BinaryReader Data)
        {
            // Both values are read big-endian, high byte first.
            UInt16 minimumLength = (UInt16)((Data.ReadByte() << 8) + Data.ReadByte());
            UInt16 actualLength = (UInt16)((Data.ReadByte() << 8) + Data.ReadByte());
            OnStatusChanged(new Panels.StatusChangedEventArgs(PanelBase.PanelState.Error, "DMX processing time: " + minimumLength.ToString() + "us, too long for period " + actualLength.ToString() + "us"));
        }
        #endregion


        #region Windowing
        /// <summary>
        /// Countdown of Pulse calls between port-state polls. Starting from 400, the request goes
        /// out on the 402nd call, when the counter has reached -1, and the counter is then reset.
        /// </summary>
        Int32 lastPollTime = 400;
        public override void Pulse()
        {
            base.Pulse();
            if (lastPollTime < 0)
            {
                RequestPortState(0);
                lastPollTime = 400;
            }
            else
            {
                lastPollTime--;
            }
        }
        # endregion
        #region Midi

        private MidiTimecodeGenerator timecodeGenerator = new MidiTimecodeGenerator();
        /// <summary>
        /// The constructor subscribed to the initial instance; an instance assigned here gets no
        /// handlers from this class, and Dispose disposes whichever instance is current.
        /// </summary>
        public MidiTimecodeGenerator TimecodeGenerator
        {
            get { return timecodeGenerator; }
            set { timecodeGenerator = value; }
        }
        void TimecodeGenerator_NewMidiFrame(Byte frame)
        {
            Byte[] data = new Byte[2];
            // 0xF1 is the MIDI time code quarter-frame status; each generated frame value follows
            // it as its one data byte.
            data[0] = 0xf1;
            data[1] = frame;
            SendMidiData(data);
        }

        public void StopMidiTimecode()
        {
            TimecodeGenerator.Stop();
        }
        public void StartMidiTimecode()
        {
            TimecodeGenerator.Start();
        }
        public void SetMidiTimecode(MidiTime time)
        {
            TimecodeGenerator.CurrentTime = time;
        }
        public void SetMidiTimecodeFrameRate(int frameRate)
        {
            // The time is read, changed and written back whole, so the change takes effect even if
            // MidiTime is a value type.
            MidiTime time = TimecodeGenerator.CurrentTime;
            time.FrameRateIndex = frameRate;
            TimecodeGenerator.CurrentTime = time;
        }
        public void SetMidiStartTimecode(MidiTime startTime)
        {
            TimecodeGenerator.StartTime = startTime;
        }
        public void SetMidiStopTimecode(MidiTime stopTime)
        {
            TimecodeGenerator.StopTime = stopTime;
        }

        public void SetMidiLoopTimecode(Boolean loop)
        {
            TimecodeGenerator.Loop = loop;
        }
        void TimecodeGenerator_TimeChanged(object sender, EventArgs e)
        {
            OnNewMidiOutTimecode(new MidiTimeInformation(PanelId, 0, this.TimecodeGenerator.CurrentTime));
        }

        public void SendMidiData(Byte[] data)
        {
            MemoryStream packet = new MemoryStream(64);
            BinaryWriter writer = new BinaryWriter(packet);
            // The header's size field is the MIDI byte count; the data goes out on the bulk pipe,
            // not the control pipe.
            ConstructPacketHeader(writer, 0x55, (UInt16)data.Length);
            writer.Write(data);
            WriteToBulkPipe(packet);
        }
        public void SendMidiCommand(MidiCommand command)
        {
            Byte[] data = new Byte[3];
            // The command goes in the high nibble and the channel in the low one. Example: command
            // value 9 and channel 3 give 0x93; channels above 15 are masked to their low four
            // bits.
            data[0] = (Byte)(((Byte)(command.Channel & 0x0f)) | ((Byte)command.Command << 4));
            data[1] = command.Data1;
            data[2] = command.Data2;
            // Program change and channel pressure carry one data byte only.
            if (MidiCommand.CommandLength(command.Command) == 1)
            {
                Array.Resize(ref data, 2);
            }
            SendMidiData(data);
        }

        /// <summary>
        /// Appends the new bytes to the leftover buffer, parses from its start, raises one
        /// NewMidiCommand per complete message, and keeps only the bytes of a trailing incomplete
        /// message. The raw bytes are published first through NewMidiData, whether or not they
        /// parse.
        /// </summary>
        protected void ProcessMidiData(Int32 packetLength, BinaryReader data, Double timeStamp)
        {
            Byte[] newData = data.ReadBytes(packetLength);
            OnNewMidiData(new MidiData(this.PanelId, 0, newData));
            BinaryWriter writer = new BinaryWriter(midiCommandBuffer);
            writer.Write(newData);

            // Parsing restarts from the beginning, so leftover bytes from the last call are parsed
            // together with the new ones.
            midiCommandBuffer.Position = 0;
            Int32 lengthNeeded = 0;
            Byte dataValue;
            MidiCommand midiCommand;
            Byte[] junk;
            while (GetMidiStreamHeader(midiCommandBuffer, out dataValue))
            {
                try
                {
                    midiCommand = new MidiCommand() { PanelId = PanelId, TimeStamp = timeStamp };
                    midiCommand.Channel = dataValue;
                    // The status byte's high nibble selects the command and its low nibble the
                    // channel.
                    midiCommand.Command = (MidiCommands)(midiCommand.Channel >> 4);
                    midiCommand.Channel &= 0x0f;

                    if (midiCommand.Command == MidiCommands.SystemCommands)
                    {
                        // System messages read their own data; the return value is how many
                        // trailing bytes must be kept, or 0 when the message was complete.
                        lengthNeeded = ProcessMidiSystemMessage(midiCommandBuffer, midiCommand);
                        continue;
                    }

                    if (MidiCommand.CommandLength(midiCommand.Command) > 0)
                    {
                        if (!GetMidiStreamByte(midiCommandBuffer, out dataValue))
                        {
                            // Data1 is missing at the end of the buffer, so only the status byte
                            // is kept.
                            lengthNeeded = 1;
                        }
                        midiCommand.Data1 = dataValue;
                    }
                    if (MidiCommand.CommandLength(midiCommand.Command) > 1 && lengthNeeded == 0)
                    {
                        if (!GetMidiStreamByte(midiCommandBuffer, out dataValue))
                        {
                            // Under running status no header byte precedes Data1 in the buffer,
                            // so only Data1 is kept.
                            lengthNeeded = midiCommandBuffer.Position > 1 && midiCommandBuffer.GetBuffer()[midiCommandBuffer.Position - 2] == RunningHeader ? 2 : 1;
                        }
                        midiCommand.Data2 = dataValue;
                    }

                    if (lengthNeeded == 0)
                    {
                        OnNewMidiCommand(midiCommand);
                    }
                }
                catch (Exception ex)
                {
                    // A failing message is logged and parsing continues with the next status byte.
                    ExceptionManager.LogException(ex, TraceEventType.Error);
                }
            }

            // move unprocessed data up to the beginning now
            lengthNeeded = (Int32)Math.Min((Int64)lengthNeeded, (Int64)midiCommandBuffer.Length);
            // Example: a buffer ending 90 45 with Data2 missing keeps two bytes; when the next
            // call appends 7F, the message 90 45 7F is parsed whole.
            junk = new Byte[lengthNeeded];
            midiCommandBuffer.Seek(-lengthNeeded, SeekOrigin.Current);
            midiCommandBuffer.Read(junk, 0, junk.Length);

            // The new stream holds only the kept bytes and is positioned at their end, so the next
            // call's writer appends after them.
            midiCommandBuffer = new MemoryStream();
            midiCommandBuffer.Write(junk, 0, junk.Length);
        }
        private Byte runningHeader;
        /// <summary>
        /// The last channel status byte (0x80–0xEF), kept across calls; system common bytes
        /// 0xF0–0xF7 clear it, and real-time bytes leave it as it is.
        /// </summary>
        public Byte RunningHeader
        {
            get { return runningHeader; }
            protected set { runningHeader = value; }
        }
        private Boolean IsMidiStreamHeader(Byte value)
        {
            return (value & 0x80) != 0;
        }
        /// <summary>
        /// Returns the next status byte. Data bytes are skipped while no running status is set;
        /// once it is set, a data byte stands for the running status and the stream steps back so
        /// that byte is read again as Data1. Returns false at the end of the stream.
        /// </summary>
        private Boolean GetMidiStreamHeader(Stream data, out Byte value)
        {
            value = 0x00;
            while ((value & 0x80) == 0)
            {
                if (!GetMidiStreamByte(data, out value))
                {
                    return false;
                }
                if ((value & 0x80) == 0 && RunningHeader != 0)
                {
                    value = RunningHeader;
                    data.Seek(-1, SeekOrigin.Current);
                }
            }
            if (value >= 0x80 && value <= 0xef)
            {
                RunningHeader = value;
            }
            else if (value >= 0xf0 && value <= 0xf7)
            {
                RunningHeader = 0x00;
            }
            return true;
        }
        /// <summary>
        /// Returns false with value 0 at the end of the stream.
        /// </summary>
        private Boolean GetMidiStreamByte(Stream data, out Byte value)
        {
            Int32 byteValue = data.ReadByte();
            if (byteValue == -1)
            {
                value = 0x00;
                return false;
            }
            else
            {
                value = (Byte)byteValue;
                return true;
            }
        }
        /// <summary>
        /// Reads up to length bytes and stops after 0xF7. Returns 0 when F7 was read or the limit
        /// was reached, which truncates longer SysEx to 30 bytes. If the stream ends at index i,
        /// returns i + 1 so the caller keeps the F0 and the bytes already read. Example: F0 7F 7F
        /// returns 3.
        /// </summary>
        private Int32 ReadUpTo(Stream data, Int32 length, out List<Byte> value)
        {
            value = new List<Byte>(length);
            Byte currentByte;
            for (Int32 index = 0; index < length; index++)
            {

                if (!GetMidiStreamByte(data, out currentByte))
                {
                    return index + 1;
                }
                value.Add(currentByte);
                if (currentByte == 0xf7)
                {
                    return 0;
                }
            }
            return 0;
        }
        /// <summary>
        /// Returns the number of trailing bytes the caller must keep for an incomplete message, or
        /// 0. System messages other than SysEx and time code consume no data here.
        /// </summary>
        protected Int32 ProcessMidiSystemMessage(Stream data, MidiCommand command)
        {
            Int32 dataStillNeeded;
            List<Byte> sysExData;
            switch (command.SystemMessage)
            {
                case MidiSystemMessages.SysExData:
                    dataStillNeeded = ReadUpTo(data, 30, out sysExData);
                    if (dataStillNeeded > 0)
                    {
                        return dataStillNeeded;
                    }
                    // sysExData starts after F0, so index 2 is the third byte; 0x01 there routes
                    // the message to the timecode reader as a full frame, which needs at least 8
                    // bytes.
                    if (sysExData.Count >= 3 && sysExData[2] == 0x01)
                    {
                        if (sysExData.Count < 8)
                        {
                            // The extra one counts the F0 byte, which must be kept along with the
                            // bytes read.
                            return sysExData.Count + 1; // not enough data yet
                        }
                        TimecodeTime.ReadFullFrame(sysExData.ToArray());
                    }
                    else
                    {
                        // Any other SysEx is raised as a command, with its bytes excluding F0 as
                        // Data.
                        command.Data = sysExData.ToArray();
                        this.OnNewMidiCommand(command);
                    }
                    break;

                case MidiSystemMessages.MidiTimeCode:
                    Byte value;
                    if (!GetMidiStreamByte(data, out value))
                    {
                        return 1;
                    }
                    TimecodeTime.ReadQuarterFrame(value);
                    break;

            }
            return 0;
        }

        MidiTimecodeReader timecodeTime = new MidiTimecodeReader();
        /// <summary>
        /// As with TimecodeGenerator, TimeChanged was subscribed only on the initial instance.
        /// </summary>
        public MidiTimecodeReader TimecodeTime
        {
            get { return timecodeTime; }
            set { timecodeTime = value; }
        }
        void TimecodeTime_TimeChanged(object sender, EventArgs e)
        {
            this.OnNewMidiTimecode(new MidiTimeInformation(this.PanelId, 0, this.TimecodeTime.CurrentTime));
        }

        #endregion
        #region Rdm handling
        /// <summary>
        /// A pipe is checked against each RDM and synchronization id after the base class binds it;
        /// the setters of the two input pipes also start listening on them.
        /// </summary>
        public override void BindToPipe(Weltezo.WinUSB.Framework.IUsbPipe pipe)
        {
            base.BindToPipe(pipe);
            if(pipe.EndpointId == InEndpointRdm)
            {
                RdmInPipe = pipe;
            }
            if (pipe.EndpointId == OutEndpointRdm)
            {
                RdmOutPipe = pipe;
            }
            if (pipe.EndpointId == InEndpointSynchonization)
            {
                SynchronizationInPipe = pipe;
            }
            if (pipe.EndpointId == OutEndpointSynchonization)
            {
                SynchronizationOutPipe = pipe;
            }
        }

        // will wait for ALL to be set (i.e. each port with discovery turned on has a device)
        // for now just initialize them all
        #region RDM

        private Weltezo.WinUSB.Framework.IUsbPipe rdmInPipe;
        private Weltezo.WinUSB.Framework.IUsbPipe synchronizationInPipe;

        public Weltezo.WinUSB.Framework.IUsbPipe RdmInPipe
        {
            get { return rdmInPipe; }
            set 
            { 
                rdmInPipe = value;
                ListenToPipe(rdmInPipe);
            }
        }
        public Weltezo.WinUSB.Framework.IUsbPipe RdmOutPipe { get; set; }
        public Weltezo.WinUSB.Framework.IUsbPipe SynchronizationOutPipe { get; set; }
        public Weltezo.WinUSB.Framework.IUsbPipe SynchronizationInPipe 
        {
            get { return synchronizationInPipe; }
            set
            {
                synchronizationInPipe = value;
                ListenToPipe(synchronizationInPipe);
            }
        }

        protected void WriteToRdmPipe(MemoryStream data)
        {
            WriteToPipe(RdmOutPipe, data);
        }
        public override void ClosePipes()
        {
            base.ClosePipes();
            // pipeLock is shared with the base class, so these pipes are not replaced while other
            // pipe work holds it.
            lock (pipeLock)
            {
                if (RdmInPipe != null)
                {
                    RdmInPipe.Dispose();
                    RdmInPipe = null;
                }
                if (RdmOutPipe != null)
                {
                    RdmOutPipe.Dispose();
                    RdmOutPipe = null;
                }
                if (SynchronizationInPipe != null)
                {
                    SynchronizationInPipe.Dispose();
                    SynchronizationInPipe = null;
                }
                if (SynchronizationOutPipe != null)
                {
                    SynchronizationOutPipe.Dispose();
                    SynchronizationOutPipe = null;
                }
            }
        }
        /// <summary>
        /// One event per port at index port - 1. Set means the port is not discovering, so SendRdm
        /// may go ahead; StartDiscovery resets it and discovery status replies set it.
        /// </summary>
        private ManualResetEvent[] stdPortDiscovery;
        public void EnableRdm(Int32 portId, Boolean enabled)
        {
            MemoryStream packet = new MemoryStream(64);
            BinaryWriter writer = new BinaryWriter(packet);
            // Size 2 covers the port byte and the on/off byte.
            ConstructPacketHeader(writer, 0x73, 2);
            writer.Write((Byte)portId);
            writer.Write(enabled ? (Byte)1 : (Byte)0);
            WriteToPipe(packet);
            // Enabling or disabling RDM on any port releases every pending SendRdm, whatever its
            // discovery state.
            foreach (ManualResetEvent evt in stdPortDiscovery)
            {
                evt.Set();
            }
        }
        public void IdentifyPort(Int32 portId, Boolean identifyOn)
        {
            MemoryStream packet = new MemoryStream(64);
            BinaryWriter writer = new BinaryWriter(packet);
            ConstructPacketHeader(writer, 0x72, 2);
            writer.Write((Byte)portId);
            writer.Write(identifyOn ? (Byte)1 : (Byte)0);
            WriteToPipe(packet);
        }

        public void SendRdm(Int32 portId, Byte[] data)
        {
            WaitHandle[] waitHandles = stdPortDiscovery;
            // Waits for every port, not only portId; after five minutes the data is dropped
            // without notice. WaitAll on several handles throws on an STA thread, so this must not
            // be called from one.
            if (WaitHandle.WaitAll(waitHandles, 5 * 60 * 1000)) // wait 5 minutes until each port has found a device
            {
                MemoryStream packet = new MemoryStream(64);
                BinaryWriter writer = new BinaryWriter(packet);
                // The size counts the port byte plus the RDM bytes; the packet goes out on the RDM
                // pipe.
                ConstructPacketHeader(writer, 0x76, (UInt16)(data.Length + 1));
                writer.Write((Byte)portId);
                writer.Write(data);
                WriteToRdmPipe(packet);
            }
        }
        public void StartDiscovery(Int32 portId, UInt16 manufacturerId, UInt32 deviceId, Byte endpointId, Boolean fullDiscovery)
        {
            // portId is 1-based; from here until a Ready, Complete or Error status arrives,
            // SendRdm blocks.
            stdPortDiscovery[portId-1].Reset();

            MemoryStream packet = new MemoryStream(64);
            BinaryWriter writer = new BinaryWriter(packet);
            // The size counts the port, mode, endpoint, manufacturer and device bytes below.
            ConstructPacketHeader(writer, 0x74, 16);
            writer.Write((Byte)portId);
            // Mode 3 is full discovery and mode 2 is the other kind, with StopDiscovery using 1.
            writer.Write((Byte)(fullDiscovery ? 3 : 2));
            // The endpoint, manufacturer and device ids are widened to 16, 32 and 64 bits and
            // written big-endian.
            writer.Write(System.Net.IPAddress.HostToNetworkOrder((Int16)endpointId));
            writer.Write(System.Net.IPAddress.HostToNetworkOrder((Int32)manufacturerId));
            writer.Write(System.Net.IPAddress.HostToNetworkOrder((Int64)deviceId));
            WriteToPipe(packet);
        }
        public void StopDiscovery(Int32 portId)
        {
            MemoryStream packet = new MemoryStream(64);
            BinaryWriter writer = new BinaryWriter(packet);
            // Size 2 covers the port byte and mode 1.
            ConstructPacketHeader(writer, 0x74, 2);
            writer.Write((Byte)portId);
            writer.Write((Byte)1);
            WriteToPipe(packet);
        }
        private void RdmDiscoveryStatusPacket(Int32 PacketLength, BinaryReader Data)
        {
            // The payload is four bytes: port, status, attempt count and error code.
            Int32 port = Data.ReadByte();
            PanelDefs.DiscoveryStatus status = (PanelDefs.DiscoveryStatus)Data.ReadByte();
            Int32 attempt = Data.ReadByte();
            PanelDefs.DiscoveryErrors discoveryError = (PanelDefs.DiscoveryErrors)Data.ReadByte();
            switch (status)
            {
                case (PanelDefs.DiscoveryStatus.Ready):
                    stdPortDiscovery[port - 1].Set();
                    break;
                case (PanelDefs.DiscoveryStatus.Complete):
                    stdPortDiscovery[port - 1].Set();
                    break;
                case (PanelDefs.DiscoveryStatus.Error):
                    stdPortDiscovery[port - 1].Set();
                    OnStatusChanged(new Panels.StatusChangedEventArgs(PanelBase.PanelState.Normal, "port " + port + " stopped: " + discoveryError.ToString() + "(" + attempt.ToString() + ")"));
                    break ;
                case (PanelDefs.DiscoveryStatus.Warning):
                    // The RanThroughWholeTree warning is not reported.
                    if (discoveryError != PanelDefs.DiscoveryErrors.RanThroughWholeTree)
                    {
                        OnStatusChanged(new Panels.StatusChangedEventArgs(PanelBase.PanelState.Normal, "port " + port + " stopped: " + discoveryError.ToString() + "(" + attempt.ToString() + ")"));
                    }
                    break;
            }
            // Checked for every status, so any reply with too many attempts stops discovery on
            // that port.
            if (attempt > Settings.Default.RdmMaxDiscoveryAttempts)
            {
                StopDiscovery(port);
                OnStatusChanged(new Panels.StatusChangedEventArgs(PanelBase.PanelState.Normal, "Too many discovery attempts, discovery stopped"));
            }
        }
        private void RdmGotNewDevice(Int32 PacketLength, BinaryReader Data)
        {
            List<RdmDeviceValue> values = new List<RdmDeviceValue>();

            Int32 port = Data.ReadByte();
            // Each device takes 6 bytes, a 16-bit manufacturer and a 32-bit id in big-endian
            // order, after the port byte. For example, PacketLength 13 gives (13 - 1) / 6 = 2
            // devices.
            for (Int32 deviceIndex = 0; deviceIndex < ((PacketLength - 1) / 6); deviceIndex++)
            {
                RdmDeviceValue deviceValue = new RdmDeviceValue() {PanelId = this.PanelId, DeviceId = this.DeviceId, ItemId = port};
                deviceValue.RdmDeviceManufacturer = (UInt16)System.Net.IPAddress.NetworkToHostOrder(Data.ReadInt16());
                deviceValue.RdmDeviceId = (UInt32)System.Net.IPAddress.NetworkToHostOrder(Data.ReadInt32());
                values.Add(deviceValue);
            }
            // Raised once per packet, even when it lists no devices.
            OnRdmDeviceFound(values);
        }
        private void RdmPacketReceived(Int32 PacketLength, BinaryReader Data)
        {
            Int32 port = Data.ReadByte();
            // Everything after the port byte is passed on as the RDM payload.
            DmxData value = new DmxData(this.PanelId, port, 0, Data.ReadBytes(PacketLength - 1), LastReadTime);
            OnRdmData(value);
        }
        public void SetRdmBreak(Int32 portId, Int16 value)
        {
            this.SendDmxControlWithInt16Value(PanelDefs.DmxControls.RdmBreak, portId, value);
        }
        public void SetRdmTimeout(Int32 portId, Int16 value)
        {
            this.SendDmxControlWithInt16Value(PanelDefs.DmxControls.RdmTimeout, portId, value);
        }
        public void SetRdmMaxResponseWindow(Int32 portId, Int16 value)
        {
            this.SendDmxControlWithInt16Value(PanelDefs.DmxControls.RdmMaxResponseWindow, portId, value);
        }
        #endregion
        #endregion



    }

}
