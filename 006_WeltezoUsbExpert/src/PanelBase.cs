/*
 * Base for a USB panel. It holds up to four pipes, frames and sends command packets, parses
 * replies, and runs a keep-alive and a token check from Pulse. Setting InPipe starts an
 * asynchronous read; its callback OnNewPipeData passes completed buffers to OnNewData, which reads
 * the four-byte header and hands the rest to the virtual ProcessPacket. WriteToPipe holds
 * _PipeLock and allows one outstanding transfer through _TransferCompleted, which is reset before
 * each send and set in OnTransferComplete; _signalClosingPipes lets ClosePipes end that wait.
 * Problems are reported through StatusChanged rather than as exceptions.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Runtime.CompilerServices;
using Weltezo.Branolia.UsbExpert;
using Jungo.WinDriver;
using Jungo.wdapi_dotnet;

namespace Weltezo.UsbExpert
{
    /// <summary>
    /// Summary description for PanelBase.
    /// </summary>
    public class PanelBase
    {
        #region Public Constants
        public const ushort PanelPid = 0;
        public const uint TIME_OUT = 0;
        public const int TransferTimeout = 1000; // timeout time for sending to Panel 
        #endregion
        public PanelBase()
        {
            // Gets the first countdown, in keep-alive rounds, before Pulse sends a security token.
            _TimeToSecurityCheck = _hardwareLock.NewTimeInterval();
        }
        ~PanelBase()
        {
            Dispose();
        }

        /// <summary>
        /// The isDisposed flag makes repeated calls (explicit and from finalizers) close the pipes
        /// only once.
        /// </summary>
        public virtual void Dispose()
        {
            if (!isDisposed)
            {
                ClosePipes();
                isDisposed = true;
            }
        }

        public int DeviceId
        {
            get { return _DeviceId; }
            set { _DeviceId = value; }
        }
        public int PanelId
        {
            get { return _PanelId; }
        }

        public virtual int PanelType
        {
            get
            {
                return PanelPid;
            }
        }

        /// <summary>
        /// Offset of the id from the panel type's base id; with the base PanelType of 0, it equals
        /// PanelId.
        /// </summary>
        public int PanelIndex
        {
            get
            {
                return _PanelId - PanelType;
            }
        }

        public PanelState Status
        {
            get { return _State; }
        }
        /// <summary>
        /// IdChanged is raised only when the id actually differs.
        /// </summary>
        protected void SetPanelId(int Id)
        {
            if (Id != _PanelId)
            {
                _PanelId = Id;
                OnIdChanged();
            }
        }
        protected void OnIdChanged()
        {
            if (IdChanged != null)
            {
                IdChanged(this);
            }
        }

        public string Name { get { return _Name; } }
        public string Description { get { return _Description; } set { _Description = value; } }
        public string SoftwareVersion { get { return _SoftwareVersion; } }
        public string BootVersion { get { return _BootVersion; } }
        public int ChipRevision { get { return _ChipRevision; } }

        /// <summary>
        /// The base never reports boot mode. Setting true sends EnterBoot; setting false does
        /// nothing.
        /// </summary>
        public virtual bool BootMode
        {
            get
            {
                return false;
            }

            set
            {
                if (value)
                {
                    EnterBootMode();
                }
            }
        }

        /// <summary>
        /// -1 means that the panel has no such endpoint; subclasses override the endpoints they
        /// use.
        /// </summary>
        public virtual int InEndpoint { get { return -1; } }
        public virtual int OutEndpoint { get { return -1; } }
        public virtual int InEndpointBulk { get { return -1; } }
        public virtual int OutEndpointBulk { get { return -1; } }

        /// <summary>
        /// Assigning a pipe starts listening at once; assigning null stores it, and ListenToPipe
        /// ignores it.
        /// </summary>
        public UsbPipe InPipe
        {
            get { return _InPipe; }
            set
            {
                _InPipe = value;
                ListenToPipe(_InPipe);
            }
        }
        public UsbPipe OutPipe
        {
            get { return _OutPipe; }
            // Resetting the closing signal lets WriteToPipe wait on transfers again after an
            // earlier ClosePipes set it.
            set { _OutPipe = value; _signalClosingPipes.Reset(); }
        }
        public UsbPipe InPipeBulk
        {
            get { return _InPipeBulk; }
            set { _InPipeBulk = value; }
        }
        public UsbPipe OutPipeBulk
        {
            get { return _OutPipeBulk; }
            set
            {
                _OutPipeBulk = value;
                // GetPipeInfo is called on the assigned value, so this setter expects a non-null
                // pipe.
                _OutPipeBulk.GetPipeInfo();
            }
        }
        #region Variables
        private UsbPipe _InPipe;
        private UsbPipe _OutPipe;
        private UsbPipe _InPipeBulk;
        private UsbPipe _OutPipeBulk;
        private int _DeviceId;
        protected string _Name = "";
        protected string _Description = "";
        protected string _SoftwareVersion = "";
        protected string _BootVersion = "";
        protected int _PanelId;
        protected int _ChipRevision;
        /// <summary>
        /// Serialises sends, ClosePipes and Reset, so a pipe cannot be halted or nulled during a
        /// send.
        /// </summary>
        private object _PipeLock = new object();

        /// <summary>
        /// Starts signalled so that the first write does not wait for a transfer that never ran.
        /// </summary>
        protected ManualResetEvent _TransferCompleted = new ManualResetEvent(true);
        protected ManualResetEvent _signalClosingPipes = new ManualResetEvent(false);

        private int _TimeToSecurityCheck;
        protected bool _Disabled;
        protected bool isDisposed = false;

        protected PanelState _State = PanelState.Normal;
        private bool pipesClosed = false;
        /// <summary>
        /// Cleared on each keep-alive poll and set again by a poll reply; still false at the next
        /// round means no reply came.
        /// </summary>
        private bool _Alive = true;
        /// <summary>
        /// Pulse calls left until the next keep-alive round.
        /// </summary>
        private int KeepAliveTime = 100;
        /// <summary>
        /// Sent with every poll; as a byte it wraps from 255 to 0.
        /// </summary>
        private byte _PollCount = 0;

        private Encryption _hardwareLock = new Encryption();
        /// <summary>
        /// Lives count at the last token send, compared later to detect a lost life.
        /// </summary>
        private int _currentLives;
        #endregion
        #region Event Handling
        public delegate void StatusHandler(PanelBase sender, PanelState Status, string Message, Exception ex);
        public delegate void IdChangedHandler(PanelBase sender);

        public event StatusHandler StatusChanged;
        public event IdChangedHandler IdChanged;
        public event IdChangedHandler InfoChanged;
        #endregion
        #region Enumerations
        public enum PanelState
        {
            Unattached = 1,
            Normal = 2,
            Error = 3,
            NotResponding = 4,
            Reset = 5,
            BootMode = 6
        }
        #endregion
        #region USB Pipe Operations

        /// <summary>
        /// A pipe that is already in use is skipped, so that a second read is not started on it.
        /// Completion of the transfer goes to OnNewPipeData.
        /// </summary>
        private void ListenToPipe(UsbPipe ListenPipe)
        {
            //
            // Listen on the IN pipe
            //
            if (ListenPipe != null && !ListenPipe.IsInUse())
            {
                uint Options = 0;
                ListenPipe.SetContiguous(true);
                ListenPipe.UsbPipeTransferAsync(true, Options, 0, new D_USER_TRANSFER_COMPLETION(OnNewPipeData));
            }
        }
        /// <summary>
        /// Data is dropped without a message while the panel is disabled, and an empty stream sends
        /// nothing. Otherwise the method waits up to 3000 ms for the previous transfer or for a
        /// pipe close. A timeout reports an error, and the data is lost.
        /// </summary>
        public void WriteToPipe(MemoryStream Data)
        {
            uint options = 0;

            if (_Disabled)
            {
                return;
            }

            // WaitAny returns the lowest signalled index, so a close in progress wins over a
            // completed transfer and no send is started.
            WaitHandle[] handles = new WaitHandle[2];
            handles[0] = _signalClosingPipes;
            handles[1] = _TransferCompleted;


            if (Data.Length > 0)
            {
                lock (_PipeLock)
                {
                    switch (WaitHandle.WaitAny(handles, 3000, false))
                    {
                        case 0:
                            break;
                        case 1:
                            if (_InPipe != null && !_InPipe.IsInUse())
                            {
                                OnStatusChanged(PanelState.Error, "The In Pipe is not being read from! This may cause the panel to become unresponsive.", null);
                            }


                            if (_OutPipe != null && !_OutPipe.IsControlPipe())
                            {
                                byte[] buffer = Data.ToArray();
                                // Reset before starting, so that the next write waits until
                                // OnTransferComplete sets it again.
                                _TransferCompleted.Reset();


                                _OutPipe.UsbPipeTransferAsync(false, options, buffer, (uint)Data.Length, 0, new D_USER_TRANSFER_COMPLETION(OnTransferComplete));
                            }
                            else
                            {
                                OnStatusChanged(PanelState.Error, "Sending Failed due to invalid pipe.", null);
                            }
                            break;
                        case WaitHandle.WaitTimeout:
                            OnStatusChanged(PanelState.Error, "Sending Failed due to uncompleted transfer.", null);
                            break;
                    }



                }
            }
        }
        /// <summary>
        /// Shares _TransferCompleted and _PipeLock with WriteToPipe, so bulk and normal sends never
        /// overlap. It waits only 200 ms, and after a timeout the data is dropped with no status
        /// message.
        /// </summary>
        public void WriteToBulkPipe(MemoryStream Data)
        {
            uint Options = 0;

            if (_Disabled)
            {
                return;
            }

            lock (_PipeLock)
            {
                if (_TransferCompleted.WaitOne(200, false))
                {
                    if (_OutPipeBulk != null && !_OutPipeBulk.IsControlPipe())
                    {
                        byte[] buffer = Data.ToArray();

                        Options |= 0x80;
                        _TransferCompleted.Reset();
                        _OutPipeBulk.UsbPipeTransferAsync(false, Options, buffer, (uint)Data.Length, 0, new D_USER_TRANSFER_COMPLETION(OnTransferComplete));
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Four bytes: the panel id, the command, then Size high byte and low byte. For example,
        /// Size 60 writes 0x00, 0x3C.
        /// </summary>
        public void ConstructPacketHeader(BinaryWriter Packet, byte Command, ushort Size)
        {
            //
            // Construct Packet
            //
            Packet.Write((byte)_PanelId);
            Packet.Write(Command);
            Packet.Write((byte)((Size >> 8) & 0xFF));
            Packet.Write((byte)(Size & 0xFF));
        }
        /// <summary>
        /// Consumes the same four header bytes, but the high size byte is skipped, so PacketSize is
        /// the low byte only (0-255).
        /// </summary>
        protected PanelDefs.PanelPacketHeader ReadHeader(BinaryReader Data)
        {
            PanelDefs.PanelPacketHeader Header;
            Header.PanelId = Data.ReadByte();
            Header.CommandType = Data.ReadByte();
            Data.ReadByte();
            Header.PacketSize = Data.ReadByte();
            return Header;
        }
        /// <summary>
        /// The closing signal is set before taking _PipeLock. A WriteToPipe waiting inside the lock
        /// then wakes, leaves, and frees the lock for the halts below.
        /// </summary>
        public virtual void ClosePipes()
        {
            pipesClosed = true;
            _signalClosingPipes.Set();

            lock (_PipeLock)
            {
                if (_InPipe != null)
                {
                    _InPipe.HaltTransferOnPipe();
                    _InPipe = null;
                }
                if (_OutPipe != null)
                {
                    _OutPipe.HaltTransferOnPipe();
                    _OutPipe = null;
                }
                if (_InPipeBulk != null)
                {
                    _InPipeBulk.HaltTransferOnPipe();
                    _InPipeBulk = null;
                }
                if (_OutPipeBulk != null)
                {
                    _OutPipeBulk.HaltTransferOnPipe();
                    _OutPipeBulk = null;
                }
            }
        }
        #region Transfer Callbacks
        /// <summary>
        /// Maps the transfer status to a StatusChanged message. Only a completed transfer passes
        /// data on. After a PID stall or an unlisted status, it waits 200 ms and calls
        /// SetContiguous(true) on the pipe again.
        /// </summary>
        private void OnNewPipeData(UsbPipe Pipe)
        {
            int dwOptions;


            dwOptions = (int)Pipe.GetTransferStatus();

            switch (dwOptions)
            {
                case (int)WD_TRANSFER_STATUS.TRANSFER_CANCELED:
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, PanelState.Error, "USB Transfer Cancelled!", null);
                    }
                    break;
                case (int)WD_TRANSFER_STATUS.TRANSFER_DEVICE_NOT_RESPONDING:
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, PanelState.Error, "USB Device Not Responding!", null);
                    }
                    break;
                case (int)WD_TRANSFER_STATUS.TRANSFER_WRONG_UNIQUE_ID:
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, PanelState.Error, "USB Wrong Unique ID!", null);
                    }
                    break;
                case (int)WD_TRANSFER_STATUS.TRANSFER_BUFFER_OVERRUN:
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, PanelState.Error, "USB Buffer Overrun!", null);
                    }
                    break;
                case (int)WD_TRANSFER_STATUS.TRANSFER_PID_STALL:
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, PanelState.Error, "USB Transfer PID Stall!", null);
                    }
                    Thread.Sleep(200);
                    Pipe.SetContiguous(true);

                    break;
                case (int)WD_TRANSFER_STATUS.TRANSFER_COMPLETED:
                    OnNewData(new ArrayList(Pipe.GetBuffer()));

                    break;
                default:
                    // Unlisted statuses are reported only while _InPipe is set, which is not the
                    // case once ClosePipes has run.
                    if (_InPipe != null)
                    {
                        string sErr;

                        try
                        {
                            // Stat2Str can throw; the catch falls back to the status code in hex.
                            sErr = utils.Stat2Str((uint)dwOptions);
                        }
                        catch (System.Exception)
                        {
                            sErr = "Unknown Error Code: " + dwOptions.ToString("X");
                        }
                        if (StatusChanged != null)
                        {
                            StatusChanged(this, PanelState.Error, sErr, new Exception(String.Format("Transfer Failed! Error {0}: {1} ", dwOptions.ToString("X"), sErr)));
                        }
                    }
                    Thread.Sleep(200);
                    Pipe.SetContiguous(true);
                    break;
            }
        }
        /// <summary>
        /// Ignored while disabled. The header's command type is masked with 0x7F, so an echoed 0x85
        /// is handled as 0x05.
        /// </summary>
        protected virtual void OnNewData(ArrayList Data)
        {
            if (_Disabled)
            {
                return;
            }

            byte[] buffer = (byte[])Data.ToArray(typeof(byte));

            PanelDefs.PanelPacketHeader Header;
            MemoryStream m = new MemoryStream(buffer, 0, Data.Count);
            BinaryReader binaryR = new BinaryReader(m);
            Header = ReadHeader(binaryR);
            Header.CommandType = (byte)(Header.CommandType & 0x7F);
            //
            // The packet ID is padded with a bit on thje header to distinguish echo packets
            // remove that bit here if it is there
            //
            ProcessPacket(Header, binaryR);
        }
        /// <summary>
        /// A version reply stores the text, sets the id and asks for the boot version. The boot
        /// reply then asks for the chip revision, so one RequestVersion fills all three fields in
        /// turn. Echo on/off acknowledgements are ignored, and anything else is reported as
        /// unknown.
        /// </summary>
        protected virtual void ProcessPacket(PanelDefs.PanelPacketHeader Header, BinaryReader Data)
        {
            switch (Header.CommandType)
            {
                case PanelDefs.IdPidPanelReply:
                    _SoftwareVersion = ProcessVersionString(Data.ReadBytes(Header.PacketSize));
                    SetPanelId(Header.PanelId);
                    // InfoChanged is raised only when a subscriber is attached.
                    if (InfoChanged != null) InfoChanged(this);
                    SendSimpleCommand(PanelDefs.PanelCommands.BootVersion);
                    break;
                case PanelDefs.IdPidPanelBootReply:
                    _BootVersion = ProcessVersionString(Data.ReadBytes(Header.PacketSize));
                    SendSimpleCommand(PanelDefs.PanelCommands.ChipRevision);
                    if (InfoChanged != null) InfoChanged(this);
                    break;
                case PanelDefs.IdPidPanelChipReply:
                    _ChipRevision = Data.ReadByte();
                    if (InfoChanged != null) InfoChanged(this);
                    break;
                case PanelDefs.IdPidPanelPollReply:
                    SetPanelId(Header.PanelId);
                    ProcessPollReply(Data);
                    break;
                case PanelDefs.IdPidPanelResetReply:
                    SetPanelId(Header.PanelId);
                    ProcessResetInfo(Data);
                    break;
                case PanelDefs.IdPidSecurityTokenReply:
                    ProcessKey(Data);
                    break;
                case (byte)PanelDefs.PanelCommands.EchoOn:
                case (byte)PanelDefs.PanelCommands.EchoOff:
                    break;
                case PanelDefs.PanelCommandGetVersion:
                case PanelDefs.PanelCommandSelectBoot:
                case PanelDefs.PanelCommandResend:
                case PanelDefs.PanelCommandChipRevision:
                default:
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, PanelState.Error, String.Format("Unknown Message! Command = 0x{0:X}", Header.CommandType), null);
                    }
                    break;
            }
        }

        /// <summary>
        /// The signal is set before the status is checked, so even a failed transfer lets the next
        /// write proceed.
        /// </summary>
        private void OnTransferComplete(UsbPipe Pipe)
        {
            int dwOptions;

            _TransferCompleted.Set();

            dwOptions = (int)Pipe.GetTransferStatus();
            switch (dwOptions)
            {
                case (int)WD_TRANSFER_STATUS.TRANSFER_DEVICE_NOT_RESPONDING:
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, PanelState.Error, "USB Device Not Responding!", null);
                    }
                    break;
                case (int)WD_TRANSFER_STATUS.TRANSFER_BUFFER_OVERRUN:
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, PanelState.Error, "USB Buffer Overrun!", null);
                    }
                    break;
                case (int)WD_TRANSFER_STATUS.TRANSFER_PID_STALL:
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, PanelState.Error, "USB Transfer PID Stall!", null);
                    }
                    break;
                case (int)WD_TRANSFER_STATUS.TRANSFER_CANCELED:
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, PanelState.Error, "USB Transfer Cancelled!", null);
                    }
                    break;
                case (int)WD_TRANSFER_STATUS.TRANSFER_ERROR_UNKNOWN:
                    // After this, _OutPipe is null and the closing signal is set, so WriteToPipe
                    // returns without sending until a new OutPipe is assigned.
                    ClosePipes();
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, PanelState.Error, "The host controller has reported an error with the USB connection. This normally ocurrs when the USB cable has been un-plugged. As a result the connection is being closed and the device will no longer continue to opperate.", null);
                    }
                    break;
                case (int)WD_TRANSFER_STATUS.TRANSFER_DEVICE_NOT_FOUND:
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, PanelState.Error, "USB Device Not Found!", null);
                    }
                    break;
                case (int)WD_TRANSFER_STATUS.TRANSFER_COMPLETED:
                    break;
                default:
                    if (_OutPipe != null)
                    {
                        string sErr;

                        try
                        {
                            sErr = utils.Stat2Str((uint)dwOptions);
                        }
                        catch (System.Exception)
                        {
                            sErr = "Unknown Error Code: " + dwOptions.ToString("X");
                        }
                        if (StatusChanged != null)
                        {
                            StatusChanged(this, PanelState.Error, sErr, new Exception(String.Format("Transfer Failed! Error {0}: {1} ", dwOptions.ToString("X"), sErr)));
                        }
                    }
                    break;
            }
        }
        #endregion
        #region Communications Operations
        /// <summary>
        /// A header with size 0 and no payload.
        /// </summary>
        protected void SendSimpleCommand(PanelDefs.PanelCommands Cmd)
        {
            //
            // Allocate a memory stream and a binary stream over
            // the memory stream to make writting byte easy
            //
            MemoryStream packet = new MemoryStream(64);
            BinaryWriter data = new BinaryWriter(packet);

            ConstructPacketHeader(data, (byte)Cmd, 0);
            WriteToPipe(packet);
        }


        public virtual void RequestVersion()
        {
            SendSimpleCommand(PanelDefs.PanelCommands.GetVersion);
        }
        /// <summary>
        /// The counter is increased before sending, so the first poll carries 1; the reply is
        /// handled by ProcessPollReply.
        /// </summary>
        public void Poll()
        {
            _PollCount++;

            MemoryStream packet = new MemoryStream(64);
            BinaryWriter data = new BinaryWriter(packet);

            ConstructPacketHeader(data, PanelDefs.IdPidPollPanel, 1);
            data.Write(_PollCount);
            WriteToPipe(packet);
        }
        public void EchoMode(bool On)
        {
            byte Cmd;
            MemoryStream packet = new MemoryStream(64);
            BinaryWriter data = new BinaryWriter(packet);
            if (On)
            {
                Cmd = (byte)PanelDefs.PanelCommands.EchoOn;
            }
            else
            {
                Cmd = (byte)PanelDefs.PanelCommands.EchoOff;
            }
            ConstructPacketHeader(data, Cmd, 0);
            WriteToPipe(packet);
        }
        /// <summary>
        /// Three separate writes, EchoOn, the command with Data, then EchoOff, each waiting in
        /// WriteToPipe for the previous transfer. The header size is Data.Length cast to ushort.
        /// </summary>
        public void SendEcho(byte Command, byte[] Data)
        {
            MemoryStream packet = new MemoryStream(64);
            BinaryWriter data = new BinaryWriter(packet);

            SendSimpleCommand(PanelDefs.PanelCommands.EchoOn);
            ConstructPacketHeader(data, Command, (ushort)Data.Length);
            data.Write(Data);
            WriteToPipe(packet);

            SendSimpleCommand(PanelDefs.PanelCommands.EchoOff);
        }
        public virtual void RequestResend()
        {
            SendSimpleCommand(PanelDefs.PanelCommands.Resend);
        }
        public virtual void EnterBootMode()
        {
            SendSimpleCommand(PanelDefs.PanelCommands.EnterBoot);
        }
        public virtual void ExitBootMode()
        {

        }
        /// <summary>
        /// The token from _hardwareLock is sent with its length as the header size; the panel's
        /// answer is handled in ProcessKey.
        /// </summary>
        public virtual void SendToken()
        {
            byte[] token = new byte[0];
            MemoryStream packet = new MemoryStream(64);
            BinaryWriter data = new BinaryWriter(packet);

            _hardwareLock.GenerateToken(out token);
            ConstructPacketHeader(data, PanelDefs.IdPidSecurityTokenPanel, (ushort)token.Length);
            data.Write(token);
            WriteToPipe(packet);

        }
        #endregion

        /// <summary>
        /// Must be called regularly. Every 101st call runs one keep-alive round: it flags
        /// NotResponding if the last poll got no reply, polls again, and runs the token countdown.
        /// When no lives remain, _Disabled stops WriteToPipe, WriteToBulkPipe and OnNewData.
        /// </summary>
        public virtual void Pulse()
        {
            // Post-decrement: starting from 100, calls 1-100 count down to 0, and call 101 runs
            // the round.
            if (KeepAliveTime-- == 0)
            {
                // Check if panel has been alive
                if (!_Alive && _State == PanelState.Normal)
                {
                    _State = PanelState.NotResponding;
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, _State, "Panel is not responding.", null);
                    }
                }
                _Alive = false;
                // Kepp Alive
                Poll();

                if (!_Disabled)
                {
                    if (_hardwareLock.Lives > 0)
                    {
                        // With an interval of 2, the rounds go 2 to 1, 1 to 0, 0 to -1, and the
                        // fourth round sends the token, so a token goes out every interval+2
                        // rounds.
                        if (_TimeToSecurityCheck<0)
                        {
                            // A loss is reported only when the lives count changed since the last
                            // token and is below the maximum.
                            if ((_hardwareLock.Lives != _currentLives)
                                && (_hardwareLock.Lives < _hardwareLock.MaxLives))
                            {
                                if(StatusChanged != null)
                                {
                                    StatusChanged(this, PanelState.Error, "This panel has lost a life due to a USB connection failure!", null);
                                }                                
                            }
                            _currentLives = _hardwareLock.Lives;
                            SendToken();
                            _TimeToSecurityCheck = _hardwareLock.NewTimeInterval();
                        }
                        else
                        {
                            _TimeToSecurityCheck--;
                        }
                    }
                    else
                    {
                        _Disabled = true;
                        if(StatusChanged != null)
                        {
                            StatusChanged(this, PanelState.Error, "This panel has lost all its lives due to a USB connection failure!", null);
                        }                        
                    }
                }
                KeepAliveTime = 100;
            }
        }

        /// <summary>
        /// Resets each attached pipe under _PipeLock, so no send runs at the same time.
        /// </summary>
        public void Reset()
        {
            lock (_PipeLock)
            {
                if (_InPipe != null)
                {
                    _InPipe.ResetPipe();
                }
                if (_OutPipe != null)
                {
                    _OutPipe.ResetPipe();
                }
                if (_InPipeBulk != null)
                {
                    _InPipeBulk.ResetPipe();
                }
                if (_OutPipeBulk != null)
                {
                    _OutPipeBulk.ResetPipe();
                }
            }
        }

        /// <summary>
        /// The payload is not read. StatusChanged is raised only when the state actually returns to
        /// Normal.
        /// </summary>
        private void ProcessPollReply(BinaryReader Data)
        {
            _Alive = true;
            if (_State != PanelState.Normal)
            {
                _State = PanelState.Normal;
                if (StatusChanged != null)
                {
                    StatusChanged(this, PanelState.Normal, "Panel running normally.", null);
                }
            }
        }
        private void ProcessResetInfo(BinaryReader Data)
        {
            int Condition;
            string ConditionDesc;
            string Message;

            Condition = Data.ReadByte();
            // The single condition byte indexes PanelDefs.ResetConditions.
            ConditionDesc = PanelDefs.ResetConditions[Condition];
            Message = "Panel reported a reset for condition " + ConditionDesc + ".";
            if (StatusChanged != null)
            {
                StatusChanged(this, PanelState.Reset, Message, null);
            }
        }
        /// <summary>
        /// Zero bytes are replaced with spaces in the caller's array before UTF-7 decoding. For
        /// example, "1.2" followed by two zero bytes becomes "1.2" and two spaces.
        /// </summary>
        public static string ProcessVersionString(byte[] VersionData)
        {
            UTF7Encoding Converter = new UTF7Encoding();

            for (int i = 0; i < VersionData.Length; i++)
            {
                if (VersionData[i] == 0)
                    VersionData[i] = 32;
            }
            return Converter.GetString(VersionData);
        }
        /// <summary>
        /// The reply carries one lives byte, which _hardwareLock validates; a failed check is
        /// reported as an error.
        /// </summary>
        private void ProcessKey(BinaryReader Data)
        {
            byte Lives = Data.ReadByte();
            if (!_hardwareLock.ValidateLives(Lives))
            {
                if (StatusChanged != null)
                {
                    StatusChanged(this, PanelState.Error, "The USB connection to the panel failed for some unknown reason!", null);
                }
            }
        }

        protected void OnStatusChanged(PanelState Status, string Message, Exception ex)
        {
            if (StatusChanged != null)
            {
                StatusChanged(this, Status, Message, ex);
            }
        }
    }
}
