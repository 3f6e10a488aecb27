/*
 * Drives one kind of USB control panel on top of PanelBase. It turns echo packets from the device
 * into fader, key, wheel and roller events, and it holds LED changes until the next Pulse sends
 * them. ProcessPacket walks the payload as type/value byte pairs and ProcessCommand decodes each
 * pair by its type bits. Fader moves are gathered in _ChangedFaders and raised once per packet by
 * FireChanges. LedLevel and LedOnOff only record pending values under locks; Pulse flushes the
 * on/off banks first, then the levels, then runs the base keep-alive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Weltezo.Branolia.UsbExpert;

namespace Weltezo.UsbExpert
{
    public class FaderKeyPanelUsb : PanelBase
    {
        /// <summary>
        /// Last byte reported for each keypad index, so that ProcessCommand can find which of its
        /// eight key bits changed.
        /// </summary>
        private Dictionary<int, byte> KeyValues = new Dictionary<int, byte>();
        /// <summary>
        /// Last byte reported for each roller index; each byte carries two rollers, one in the low
        /// nibble and one in the high nibble.
        /// </summary>
        private Dictionary<int, byte> RollerValues = new Dictionary<int, byte>();
        /// <summary>
        /// Current on/off bitmask for each LED bank (bank 1 holds LEDs 1-8). It is kept so that
        /// switching one LED preserves the other seven bits of its bank.
        /// </summary>
        private Dictionary<int, byte> _SwitchLedValues = new Dictionary<int, byte>();
        /// <summary>
        /// Levels queued by LedLevel until the next SendPendingLedLevels; repeated calls for one
        /// LED keep only the last value.
        /// </summary>
        private Dictionary<int, byte> _PendingLedLevels = new Dictionary<int, byte>();
        /// <summary>
        /// Bank masks queued by LedOnOff for the next SendPendingLedOnOffs, keyed by bank number.
        /// </summary>
        private Dictionary<int, byte> _PendingLedOnOffs = new Dictionary<int, byte>();
        private const ushort _InEndpoint = 130;
        private const ushort _OutEndPoint = PanelDefs.Endpoint2Out;

        /// <summary>
        /// Collects fader moves while one packet is parsed, so that FireChanges can report them
        /// together.
        /// </summary>
        private FaderMovedArgs _ChangedFaders = new FaderMovedArgs();

        public FaderKeyPanelUsb()
        {
            _Name = "Screen Panel";
        }
        /// <summary>
        /// Runs Dispose, which the base guards with isDisposed so the pipes are closed only once.
        /// </summary>
        ~FaderKeyPanelUsb()
        {
            Dispose();
        }
        public override void Dispose()
        {
            base.Dispose();
        }

        public override int InEndpoint
        {
            get
            {
                return _InEndpoint;
            }
        }

        public override int OutEndpoint
        {
            get
            {
                return _OutEndPoint;
            }
        }

        #region Event Handlers
        public event FaderMovedHandler FaderMoved;
        public event KeyPressHandler KeyCode;
        public event WheelMovedHandler WheelMoved;
        public event RollerMovedHandler RollerMoved;
        #endregion
        #region Communications Methods
        /// <summary>
        /// Only queues the value; nothing is sent until Pulse. The cast keeps the low eight bits,
        /// so 300 is stored as 44.
        /// </summary>
        public void LedLevel(int LedId, int Value)
        {
            lock (_PendingLedLevels)
            {
                _PendingLedLevels[LedId] = (byte)Value;
            }
        }

        /// <summary>
        /// LedId is 1-based. For example, LedId 10 becomes 9, giving bank 9/8+1 = 2 and mask
        /// 1&lt;&lt;(9%8) = 0x02, so LED 10 is bit 1 of bank 2.
        /// </summary>
        public void LedOnOff(int LedId, bool Value)
        {
            byte Bank;
            byte Mask;
            byte BankVal;
            byte NewVal;

            // This lock also guards _SwitchLedValues, so concurrent callers cannot lose each
            // other's bits within one bank.
            lock (_PendingLedOnOffs)
            {
                LedId -= 1;
                Bank = (byte)(LedId / 8 + 1);
                if (!_SwitchLedValues.TryGetValue(Bank, out BankVal))
                {
                    BankVal = 0;
                }
                Mask = 1;
                Mask <<= (LedId % 8);
                if (Value)
                {
                    NewVal = (byte)(BankVal | Mask);
                }
                else
                {
                    NewVal = (byte)(BankVal & ~(Mask));
                }
                _SwitchLedValues[Bank] = NewVal;
                _PendingLedOnOffs[Bank] = NewVal;

            }
        }
        #endregion

        #region Non Screen access Methods
        /// <summary>
        /// PacketSize counts the payload bytes, and each item takes two of them. An odd trailing
        /// byte is left unread. If the whole buffer (header included) is shorter than PacketSize,
        /// no pairs are parsed, but FireChanges still runs.
        /// </summary>
        protected override void ProcessPacket(PanelDefs.PanelPacketHeader Header, BinaryReader Data)
        {
            int Dataleft;

            Dataleft = Header.PacketSize;

            switch (Header.CommandType)
            {
                // Echoes of presses: every pair in the payload is handled as a Press.
                case PanelDefs.PidEchoDown:
                    if (Data.BaseStream.Length >= Dataleft)
                    {
                        while (Dataleft > 1)
                        {
                            ProcessCommand(Data.ReadByte(), Data.ReadByte(), PanelItemArgs.Actions.Press);
                            Dataleft -= 2;
                        }
                    }
                    FireChanges();
                    break;
                // Echoes of releases: every pair is handled as a Release.
                case PanelDefs.PidEchoUp:
                    if (Data.BaseStream.Length >= Dataleft)
                    {
                        while (Dataleft > 1)
                        {
                            ProcessCommand(Data.ReadByte(), Data.ReadByte(), PanelItemArgs.Actions.Release);
                            Dataleft -= 2;
                        }
                    }
                    FireChanges();
                    break;
                default:
                    base.ProcessPacket(Header, Data);
                    break;
            }
        }
        /// <summary>
        /// The low bits of Type select the item index and the remaining bits select the item kind,
        /// through the PanelDefs masks.
        /// </summary>
        private void ProcessCommand(byte Type, byte Value, PanelItemArgs.Actions Action)
        {
            int Index;
            byte Changes;
            byte mask;
            byte bitVal;
            int j;
            int MovedVal;
            byte PrevValue;

            Index = (Type & PanelDefs.IndexMask);
            switch (Type & PanelDefs.ItemTypeMask)
            {
                case PanelDefs.FaderMask:
                    // Faders are only collected here; FireChanges raises the event after the whole
                    // packet has been read.
                    _ChangedFaders.Faders.Add(new PanelItemArgs(PanelId, Index, (int)Value, Action));
                    break;
                case PanelDefs.KeypadMask:
                    // Locked because RequestResend can clear this map from another caller.
                    lock (KeyValues)
                    {
                        if (!KeyValues.TryGetValue(Index, out PrevValue))
                        {
                            PrevValue = 0;
                        }
                        KeyValues[Index] = (byte)Value;
                    }

                    // XOR with the previous byte gives the changed bits. For example, previous
                    // 0x05 and new 0x04 give 0x01, so only the first key of this byte is reported,
                    // with state 0.
                    Changes = (byte)(Value ^ PrevValue);
                    // On release, all eight bits count as changed, so every key of the byte is
                    // reported with its current bit.
                    if (Action == PanelItemArgs.Actions.Release)
                    {
                        Changes = 0xFF;
                    }

                    mask = 0x01;
                    // j runs from 1 to 8 while the mask walks bits 0 to 7. The key number is
                    // (Index-1)*8+j, so index 1 covers keys 1-8 and index 2 covers keys 9-16.
                    for (j = 1; j < 9; j++)
                    {
                        if ((Changes & mask) > 0)
                        {
                            if ((Value & mask) > 0)
                            {

                                KeyCode(PanelId, (Index - 1) * 8 + j, 1);
                            }
                            else
                            {
                                KeyCode(PanelId, (Index - 1) * 8 + j, 0);
                            }
                        }
                        mask = (byte)(mask << 1);
                    }
                    break;
                case PanelDefs.EncoderMask:
                    // The value is read as a signed step: 129-255 become negative (254 gives -2),
                    // while 1-128 stay positive.
                    if (Value > 128)
                    {
                        MovedVal = Value - 256;
                    }
                    else
                    {
                        MovedVal = Value;
                    }
                    WheelMoved(PanelId, Index, MovedVal);
                    break;
                case PanelDefs.RollerMask:
                    lock (RollerValues)
                    {
                        if (!RollerValues.TryGetValue(Index, out PrevValue))
                        {
                            PrevValue = 0;
                        }
                        RollerValues[Index] = (byte)Value;
                    }
                    // The low nibble is roller Index*2+1. It is reported only when it differs from
                    // before and is not zero. For example, index 0 with previous 0x00 and new 0x31
                    // reports roller 1 with 1 and roller 2 with 3.
                    if ((PrevValue & 0xF) != (Value & 0xF) && (Value & 0xF) != 0)
                    {
                        RollerMoved(PanelId, Index * 2 + 1, (Value & 0xF));
                    }
                    // The high nibble is roller Index*2+2, shifted down so that the reported value
                    // is 0-15.
                    if ((PrevValue & 0xF0) != (Value & 0xF0) && (Value & 0xF0) != 0)
                    {
                        RollerMoved(PanelId, Index * 2 + 2, ((Value & 0xF0) >> 4));
                    }
                    break;
            }
        }

        private void GetKeyCode(byte BitCode)
        {

        }
        #endregion


        /// <summary>
        /// Sends the queued LED banks, then the levels, then lets the base run its keep-alive
        /// countdown.
        /// </summary>
        public override void Pulse()
        {
            SendPendingLedOnOffs();
            SendPendingLedLevels();
            base.Pulse();
        }
        private delegate void UpdateLedHandler();

        /// <summary>
        /// Each pending entry becomes two bytes, the LED id cast to byte and then its level. A
        /// header is written every 64 bytes, and its size is the smaller of the remaining bytes and
        /// 60. For example, 35 entries give 70 bytes: the first header says 60, and after 30 pairs
        /// the position reaches 64. The stream is then grown to 128, and a second header says 10.
        /// The whole 128-byte stream, zero-padded after the last pair, is sent in one WriteToPipe.
        /// </summary>
        private void SendPendingLedLevels()
        {
            int Size;
            int Rem;
            MemoryStream packet;
            BinaryWriter data;

            if (_PendingLedLevels.Count > 0)
            {
                lock (_PendingLedLevels)
                {
                    packet = new MemoryStream(64);
                    data = new BinaryWriter(packet);
                    Rem = _PendingLedLevels.Count * 2;
                    Size = Rem > 60 ? 60 : Rem;
                    ConstructPacketHeader(data, PanelDefs.IdPidPidLedLevels, (ushort)Size);
                    foreach (KeyValuePair<int, byte> kvp in _PendingLedLevels)
                    {
                        if (packet.Position % 64 == 0)
                        {
                            Size = Rem > 60 ? 60 : Rem;
                            packet.SetLength(packet.Length + 64);
                            ConstructPacketHeader(data, PanelDefs.IdPidPidLedLevels, (ushort)Size);
                        }
                        data.Write((byte)kvp.Key);
                        data.Write(kvp.Value);

                        Rem -= 2;
                    }
                    // Cleared inside the lock, so a change made after this point waits for the
                    // next Pulse.
                    _PendingLedLevels.Clear();
                }

                // Sent after the lock is released, so LedLevel callers do not wait while
                // WriteToPipe waits on the pipe.
                WriteToPipe(packet);
            }
        }
        /// <summary>
        /// Same framing as SendPendingLedLevels, but each pair is a bank number (from 1) and that
        /// bank's full eight-LED mask.
        /// </summary>
        private void SendPendingLedOnOffs()
        {
            int Size;
            int Rem;
            MemoryStream packet;
            BinaryWriter data;

            if (_PendingLedOnOffs.Count > 0)
            {
                lock (_PendingLedOnOffs)
                {
                    packet = new MemoryStream(64);
                    data = new BinaryWriter(packet);
                    Rem = _PendingLedOnOffs.Count * 2;
                    Size = Rem > 60 ? 60 : Rem;
                    ConstructPacketHeader(data, PanelDefs.PidLedOnOffs, (ushort)Size);
                    foreach (KeyValuePair<int, byte> kvp in _PendingLedOnOffs)
                    {
                        if (packet.Position % 64 == 0)
                        {
                            Size = Rem > 60 ? 60 : Rem;
                            packet.SetLength(packet.Length + 64);
                            ConstructPacketHeader(data, PanelDefs.PidLedOnOffs, (ushort)Size);
                        }
                        data.Write((byte)kvp.Key);
                        data.Write(kvp.Value);
                        Rem -= 2;
                    }
                    _PendingLedOnOffs.Clear();
                }

                WriteToPipe(packet);
            }
        }
        /// <summary>
        /// Raises nothing when no fader moved. Otherwise it passes a FaderMovedArgs built from the
        /// collected list and then empties the list, so each packet's moves are reported once.
        /// </summary>
        private void FireChanges()
        {
            if (_ChangedFaders.Faders.Count > 0)
            {
                FaderMoved(this, new FaderMovedArgs(_ChangedFaders));
                _ChangedFaders.Faders.Clear();
            }
        }

        /// <summary>
        /// Forgets the remembered key and roller bytes before asking for a resend. Resent states
        /// are then compared with zero, so every set key bit and every non-zero roller nibble is
        /// reported again.
        /// </summary>
        public override void RequestResend()
        {
            lock (KeyValues)
            {
                KeyValues.Clear();
            }

            lock (RollerValues)
            {
                RollerValues.Clear();
            }

            base.RequestResend();
        }
    }
}
