/*
 * Turns USB packets from a fader and key panel into events, and sends LED state back to the panel.
 * ProcessPacket splits each packet into items and hands each one to a per-type handler. Keys and
 * rollers are compared with cached bytes, so only changed bits raise events. Fader updates are
 * queued and raised as one batch by FireChanges. Wheel deltas are both raised at once and kept for
 * a periodic velocity estimate. LED setters only fill dirty dictionaries under a lock, and Pulse
 * drains them into 64-byte blocks written to the pipe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Weltezo.Branolia.UsbExpert;

namespace Weltezo.UsbExpert.Panels
{
    internal abstract class FaderKeyPanelUsb : PanelBase
    {

        /// <summary>
        /// Last byte seen per key item, where each bit is one key; ProcessKey XORs against it to
        /// find which keys changed.
        /// </summary>
        private Dictionary<int, byte> m_KeyStateCache;
        /// <summary>
        /// Last byte seen per roller item, holding two 4-bit roller values that ProcessRoller
        /// compares nibble by nibble.
        /// </summary>
        private Dictionary<int, byte> m_RollerStateCache;

        /// <summary>
        /// Binary LED on/off masks keyed by group index, one bit per LED and eight LEDs per group;
        /// guarded by the lock on m_BinaryStateDirtyCache.
        /// </summary>
        private Dictionary<int, byte> m_BinaryStateCache;
        /// <summary>
        /// Per-group brightness masks where a set bit means full brightness and a cleared bit means
        /// half; a group with no entry yet is treated as 0xFF, all full.
        /// </summary>
        private Dictionary<int, byte> m_BinaryBrightnessCache;
        /// <summary>
        /// Pending analogue LED levels by LED id; later calls overwrite earlier ones, so only the
        /// newest level is sent.
        /// </summary>
        private Dictionary<int, byte> m_LedLevelDirtyCache;
        /// <summary>
        /// Groups whose on/off mask changed since the last transmit; TransmitTriStateLeds drains
        /// it.
        /// </summary>
        private Dictionary<int, byte> m_BinaryStateDirtyCache;

        /// <summary>
        /// Pending RGB colours by item id; the latest colour per id wins.
        /// </summary>
        private Dictionary<int, LedColour> m_LedColourStateDirtyCache;
        /// <summary>
        /// Wheel deltas gathered per wheel since the last velocity calculation, in arrival order.
        /// </summary>
        private Dictionary<int, List<WheelValue>> m_WheelMovedTimes;

        public event PanelItemsEventHandler<FaderValue> FaderMoved
        {
            add { Events.AddHandler(m_EventFaderMoved, value); }
            remove { Events.RemoveHandler(m_EventFaderMoved, value); }
        }
        /// <summary>
        /// Hands handlers the live m_FaderChanges list; FireChanges clears it right after they
        /// return, so a handler that keeps the list sees it emptied.
        /// </summary>
        protected void RaiseFaderMoved(List<FaderValue> e)
        {
            var handler = Events[m_EventFaderMoved] as PanelItemsEventHandler<FaderValue>;
            if (handler != null)
            {
                handler(e);
            }
        }

        public event PanelItemWithSenderEventHandler<KeyValue> KeyCode
        {
            add { Events.AddHandler(m_EventKeyCode, value); }
            remove { Events.RemoveHandler(m_EventKeyCode, value); }
        }
        protected void RaiseKeyCode(KeyValue e)
        {
            var handler = Events[m_EventKeyCode] as PanelItemWithSenderEventHandler<KeyValue>;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public event PanelItemWithSenderEventHandler<WheelValue> WheelMoved
        {
            add { Events.AddHandler(m_EventWheelMoved, value); }
            remove { Events.RemoveHandler(m_EventWheelMoved, value); }
        }
        protected void RaiseWheelMoved(WheelValue e)
        {
            var handler = Events[m_EventWheelMoved] as PanelItemWithSenderEventHandler<WheelValue>;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public event PanelItemWithSenderEventHandler<WheelVelocityValue> WheelVelocity
        {
            add { Events.AddHandler(m_EventWheelVelocity, value); }
            remove { Events.RemoveHandler(m_EventWheelVelocity, value); }
        }
        /// <summary>
        /// Calls each handler once per value; an empty sequence raises nothing.
        /// </summary>
        protected void OnWheelVelocity(IEnumerable<WheelVelocityValue> e)
        {
            var handler = Events[m_EventWheelVelocity] as PanelItemWithSenderEventHandler<WheelVelocityValue>;
            if (handler != null)
            {
                foreach (var value in e)
                    handler(this, value);
            }
        }

        public event PanelItemWithSenderEventHandler<RollerValue> RollerMoved
        {
            add { Events.AddHandler(m_EventRollerMoved, value); }
            remove { Events.RemoveHandler(m_EventRollerMoved, value); }
        }
        protected void RaiseRollerMoved(RollerValue e)
        {
            var handler = Events[m_EventRollerMoved] as PanelItemWithSenderEventHandler<RollerValue>;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Every cache starts empty, so the first report for any key or roller is compared against
        /// zero.
        /// </summary>
        public FaderKeyPanelUsb()
        {
            m_KeyStateCache = new Dictionary<int, byte>();
            m_RollerStateCache = new Dictionary<int, byte>();
            m_BinaryStateCache = new Dictionary<int, byte>();
            m_BinaryBrightnessCache = new Dictionary<int, byte>();
            m_LedLevelDirtyCache = new Dictionary<int, byte>();
            m_BinaryStateDirtyCache = new Dictionary<int, byte>();
            m_LedColourStateDirtyCache = new Dictionary<int, LedColour>();
            m_WheelMovedTimes = new Dictionary<int, List<WheelValue>>();
            m_FaderChanges = new List<FaderValue>();
            CurrentLevelsHashTable = new Dictionary<int, FaderValue>();

            Name = "Fader/Key Panel";
        }

        ~FaderKeyPanelUsb()
        {
            Dispose();
        }

        public override PanelRoles Roles
        {
            get
            {
                return PanelRoles.FaderInScreen | PanelRoles.KeySelectScreen | PanelRoles.KeyInScreen | PanelRoles.SpecialInScreen;
            }
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// USB endpoint addresses: bit 7 set marks 0x82 as the IN direction of endpoint 2, and 0x02
        /// is the OUT side of the same endpoint number.
        /// </summary>
        public override int InEndpoint
        {
            get
            {
                return 0x82;
            }
        }

        public override int OutEndpoint
        {
            get
            {
                return 0x02;
            }
        }

        public bool TriStateLedsEnabled { get; set; }

        /// <summary>
        /// Returns the live dictionary that ProcessFaderLevel changes under a lock on this same
        /// object, so callers that iterate it should take that lock too.
        /// </summary>
        public Dictionary<int, FaderValue> CurrentFaderLevels
        {
            get
            {
                return CurrentLevelsHashTable;
            }
        }

        /// <summary>
        /// Only queues the level; nothing is sent until the next Pulse. Value is cut to a byte.
        /// </summary>
        public void LedLevel(int LedId, int Value)
        {
            lock (m_LedLevelDirtyCache)
            {
				m_LedLevelDirtyCache[LedId] = (byte)Value;
            }
        }

		/// <summary>
		/// LedId counts from 1. For LedId 10, the zero-based index 9 gives group (9 / 8) + 1 = 2
		/// and bit 9 % 8 = 1, so the mask is 0x02. The state and brightness bits are changed
		/// separately, so an LED can be off and half-bright at once.
		/// </summary>
		public void BinaryLedOnOff(int LedId, bool value, bool halfBrightness)
        {
            lock (m_BinaryStateDirtyCache)
            {
				// Shifts the id to count from zero so that LEDs 1 to 8 fall in group 1.
				LedId--;
				byte cacheIndex = (byte)((LedId / 8) + 1);
				byte currentState;
				byte currentBrightness;
				if (!m_BinaryStateCache.TryGetValue(cacheIndex, out currentState))
					currentState = 0;
				if (!m_BinaryBrightnessCache.TryGetValue(cacheIndex, out currentBrightness))
					currentBrightness = 0xFF;

				byte bitValue = 1;
				bitValue <<= LedId % 8;

				byte newValue;
				if (value)
					newValue = (byte)(currentState | bitValue);
				else
					newValue = (byte)(currentState & ~bitValue);

				byte newBrightness;
				if (halfBrightness)
					newBrightness = (byte)(currentBrightness & ~bitValue);
				else
					newBrightness = (byte)(currentBrightness | bitValue);

				m_BinaryStateCache[cacheIndex] = newValue;
				m_BinaryBrightnessCache[cacheIndex] = newBrightness;
                // Only the state byte is marked dirty; the brightness byte is read from
                // m_BinaryBrightnessCache when the group is transmitted.
                m_BinaryStateDirtyCache[cacheIndex] = newValue;
            }
        }

        public void LedColour(LedColour value)
        {
            lock (m_LedColourStateDirtyCache)
            {
                m_LedColourStateDirtyCache[value.ItemId] = value;
            }
        }

        protected override void ProcessPacket(PanelDefs.PanelPacketHeader Header, BinaryReader Data)
        {
            // Records the arrival time in seconds. Every item in this packet is stamped with this
            // value.
            LastReadTime = (double)Environment.TickCount / 1000.0;

            int Length = Header.PacketSize;
            switch (Header.CommandType)
            {
                case 0x30: //Do it to me Key 1 only version...
                    // Items are parsed only when the stream holds at least the size declared in
                    // the header. Otherwise nothing is parsed, but queued fader changes are still
                    // fired.
                    if (Data.BaseStream.Length >= Length)
                    {
                        // Each item is two bytes, a combined type/id byte then a value; a single
                        // leftover byte is not read.
                        while (Length > 1)
                        {
                            ProcessItemHardwareID(Data.ReadByte(), Data.ReadByte(), UsbPanelItem.Actions.Normal);
                            Length -= 2;
                        }
                    }
                    // Raises all fader changes gathered from this packet as one batch.
                    FireChanges();
                    break;

                case 0x56: //Do it to me Key 1 only version with release action...
                    if (Data.BaseStream.Length >= Length)
                    {
                        while (Length > 1)
                        {
                            // Same layout as 0x30, but each item is processed as PushDown. That
                            // makes keys report all eight bits and restarts fader tracking.
                            ProcessItemHardwareID(Data.ReadByte(), Data.ReadByte(), UsbPanelItem.Actions.PushDown);
                            Length -= 2;
                        }
                    }
                    FireChanges();
                    break;

                case 0x67: //Do it to me version...
                    if (Data.BaseStream.Length >= Length)
                    {
                        while (Length > 1)
                        {
                            // Reads three bytes per item: item type, a packed action/id byte, then
                            // the value.
                            ProcessItemLiteral((PanelDefs.ItemTypes)Data.ReadByte(), Data.ReadByte(), Data.ReadByte());
                            Length -= 3;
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
        /// The top three bits select the item type and the low five bits give the id (0 to 31). For
        /// example, 0x63 is type 0x60, a key, with id 3. Any other type bits are ignored.
        /// </summary>
        private void ProcessItemHardwareID(byte itemTypeId, byte value, UsbPanelItem.Actions action)
        {
            byte itemId = (byte)(itemTypeId & 0x1f);
            switch (itemTypeId & 0xE0)
            {
                case 0x60:
                    ProcessKey(itemId, value, action, LastReadTime);
                    return;

                case 0x40:
                    ProcessFaderLevel(itemId, value, action, LastReadTime);
                    return;

                case 0xA0:
                    ProcessWheel(itemId, value, action, LastReadTime);
                    return;

                case 0xC0:
                    ProcessRoller(itemId, value, action, LastReadTime);
                    return;
            }
        }

        private void ProcessItemLiteral(PanelDefs.ItemTypes itemType, byte typeAction, byte value)
        {
            // Bits 1 and 2 hold the action and bits 3 to 7 hold the id; bit 0 is not used. For
            // example, 0x2A gives action 1 and id 5.
            var action = (UsbPanelItem.Actions)((typeAction >> 1) & 0x3);
            byte itemId = (byte)((typeAction >> 3) & 0x1F);
            switch (itemType)
            {
                case PanelDefs.ItemTypes.Key:
                    ProcessKey(itemId, value, action, LastReadTime);
                    break;
                case PanelDefs.ItemTypes.Fader:
                    ProcessFaderLevel(itemId, value, action, LastReadTime);
                    break;
                case PanelDefs.ItemTypes.Wheel:
                    ProcessWheel(itemId, value, action, LastReadTime);
                    break;
                case PanelDefs.ItemTypes.Roller:
                    ProcessRoller(itemId, value, action, LastReadTime);
                    break;
                case PanelDefs.ItemTypes.FaderTouchDown:
                    ProcessTouchDown(itemId, value, action, LastReadTime);
                    break;
                case PanelDefs.ItemTypes.FaderTouchUp:
                    ProcessTouchUp(itemId, value, action, LastReadTime);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Each item packs eight keys as bits, and bit i (1 to 8) becomes key number (itemId - 1) *
        /// 8 + i. For example, with itemId 2, an old byte of 0x01 and a new byte of 0x05, only bit
        /// 3 changed, so key 11 is raised with value 1.
        /// </summary>
        protected void ProcessKey(int itemId, byte value, UsbPanelItem.Actions action, double timeStamp)
        {
            byte oldValue;
            // The cache is updated under its lock, but events are raised after the lock is
            // released, so handlers never hold it.
            lock (m_KeyStateCache)
            {
                if (!m_KeyStateCache.TryGetValue(itemId, out oldValue))
                {
                    oldValue = 0;
                }
                m_KeyStateCache[itemId] = value;
            }

            byte changed = (byte)(value ^ oldValue);

            // PushDown marks all eight bits as changed, so every key in the item reports its
            // current state, even when it is unchanged.
            if (action == UsbPanelItem.Actions.PushDown)
                changed = 255;

            byte Mask = 1;
            for (int i = 1; i < 9; i++)
            {
                if ((changed & Mask) > 0)
                {
                    if ((value & Mask) > 0)
                    {
                        RaiseKeyCode(new KeyValue(PanelId, ((itemId - 1) * 8) + i, 1));
                    }
                    else
                    {
                        RaiseKeyCode(new KeyValue(PanelId, ((itemId - 1) * 8) + i, 0));
                    }
                }
                Mask <<= 1;
            }
        }

        /// <summary>
        /// The first report for a fader, or any PushDown, starts fresh tracking. Otherwise a
        /// reversal of direction moves StartLevel and StartTimeStamp to the previous value. A new
        /// FaderValue built from the updated state is queued for FireChanges rather than raised
        /// here.
        /// </summary>
        protected void ProcessFaderLevel(byte itemId, byte level, UsbPanelItem.Actions action, double timeStamp)
        {
            lock (CurrentFaderLevels)
            {
                FaderValue candidate;
                if (!CurrentFaderLevels.TryGetValue(itemId, out candidate) ||
                  action == UsbPanelItem.Actions.PushDown)
                {
                    candidate = new FaderValue(PanelId, itemId, level);
                    candidate.TimeStamp = timeStamp;
                    CurrentFaderLevels[itemId] = candidate;
                }
                else if (candidate.IsDirectionChange(level))
                {
                    candidate.StartLevel = candidate.Value;
                    candidate.StartTimeStamp = timeStamp;
                }
                candidate.Action = action;
                candidate.Value = level;
                candidate.TimeStamp = timeStamp;
                // Adding to m_FaderChanges happens under the CurrentFaderLevels lock, so this one
                // lock also guards the pending batch.
                m_FaderChanges.Add(new FaderValue(candidate));
            }
        }

        /// <summary>
        /// The action passed in is ignored; touch events always carry TouchDown, and TouchUp below
        /// likewise.
        /// </summary>
        protected void ProcessTouchDown(byte itemId, byte level, UsbPanelItem.Actions action, double timeStamp)
        {
            ProcessFaderLevel(itemId, level, UsbPanelItem.Actions.TouchDown, timeStamp);
        }

        protected void ProcessTouchUp(byte itemId, byte level, UsbPanelItem.Actions action, double timeStamp)
        {
            ProcessFaderLevel(itemId, level, UsbPanelItem.Actions.TouchUp, timeStamp);
        }

        /// <summary>
        /// The byte is a signed delta: values above 128 wrap to negative, so 200 becomes -56 and
        /// 255 becomes -1, while 128 stays +128. The stamp is LastReadTime, not the timeStamp
        /// argument.
        /// </summary>
        protected void ProcessWheel(int itemId, byte value, UsbPanelItem.Actions action, double timeStamp)
        {
            int wheelValue = value;

            if (value > 128)
            {
                wheelValue = value - 256;
            }

            WheelValue newValue = new WheelValue(PanelId, itemId, wheelValue, LastReadTime);
            // Each delta is kept for CalculateVelocity and also raised at once through WheelMoved,
            // outside the lock.
            lock (m_WheelMovedTimes)
            {
                List<WheelValue> acc;
                if (!m_WheelMovedTimes.TryGetValue(itemId, out acc))
                {
                    acc = new List<WheelValue>();
                    m_WheelMovedTimes.Add(itemId, acc);
                }
                acc.Add(newValue);
            }
            RaiseWheelMoved(newValue);
        }

        /// <summary>
        /// The low nibble is roller (itemId * 2) + 1 and the high nibble is roller (itemId * 2) +
        /// 2. A nibble raises an event only when it changed and is not zero. For example, itemId 0
        /// going from 0x00 to 0x30 raises roller 2 with value 3.
        /// </summary>
        protected void ProcessRoller(int itemId, byte value, UsbPanelItem.Actions action, double timeStamp)
        {
            byte oldValue;
            lock (m_RollerStateCache)
            {
                if (!m_RollerStateCache.TryGetValue(itemId, out oldValue))
                {
                    oldValue = 0;
                }
                m_RollerStateCache[itemId] = value;
            }
            if ((oldValue & 0x0f) != (value & 0x0f) && (value & 0x0f) != 0)
            {
                RaiseRollerMoved(new RollerValue(PanelId, (itemId * 2) + 1, value & 0x0f));
            }
            if ((oldValue & 0xf0) != (value & 0xf0) && (value & 0xf0) != 0)
            {
                RaiseRollerMoved(new RollerValue(PanelId, (itemId * 2) + 2, (value & 0xf0) >> 4));
            }
        }

        private void ProcessTime(byte time)
        {
        }

        /// <summary>
        /// LED output is flushed every pulse. The check fires when the counter was already 5 before
        /// the increment, so velocity is worked out on every sixth pulse.
        /// </summary>
        public override void Pulse()
        {
            TransmitTriStateLeds();
            TransmitLeds();
            TransmitLedColours();

            if (m_PulsePeriod++ > 4)
            {
                CalculateVelocity();
                m_PulsePeriod = 0;
            }

            base.Pulse();
        }

        /// <summary>
        /// For each wheel with at least two entries, the deltas are summed and divided by the span
        /// from the first to the last timestamp. The span has a floor of 0.01 s. For example,
        /// entries at 10.00 (0), 10.05 (+3) and 10.20 (+5) give 8 / 0.2 = 40 per second.
        /// </summary>
        private void CalculateVelocity()
        {
            List<WheelVelocityValue> outValues = new List<WheelVelocityValue>();

            lock (m_WheelMovedTimes)
            {
                foreach (List<WheelValue> accTimes in m_WheelMovedTimes.Values)
                {
                    // A wheel with a single entry has no time span yet, so it is left alone until
                    // more deltas arrive.
                    if (accTimes.Count > 1)
                    {
                        WheelValue forRemove = accTimes[accTimes.Count - 1];
                        double acc_time = Math.Max(forRemove.TimeStamp - accTimes[0].TimeStamp, 0.01);
                        int sum = 0;
                        if (acc_time != 0.0)
                        {
                            foreach (WheelValue thisTask in accTimes)
                            {
                                sum += thisTask.Value;
                            }

                            outValues.Add(new WheelVelocityValue(forRemove.PanelId, forRemove.ItemId, (float)(sum / acc_time), (float)acc_time));
                            // Only the last entry is kept, with its value zeroed. The next window
                            // then starts at that time without counting its delta twice.
                            accTimes.Clear();
                            forRemove.Value = 0;
                            accTimes.Add(forRemove);
                        }
                    }
                }
            }

            // Raised after the lock is released, so handlers do not block ProcessWheel.
            OnWheelVelocity(outValues);
        }

        /// <summary>
        /// The output is built from 64-byte blocks. Each block begins with a SetLevelLeds header
        /// whose size is the payload still to write, capped at 60. Each entry is two bytes: LED id,
        /// cut to a byte, then level. For example, 40 dirty LEDs give 80 bytes: the first header
        /// says 60 and the next says what remains.
        /// </summary>
        private void TransmitLeds()
        {
			if (m_LedLevelDirtyCache.Count > 0)
			{
				MemoryStream m;
				lock (m_LedLevelDirtyCache)
				{
					m = new MemoryStream(64);
					BinaryWriter writer = new BinaryWriter(m);
                    int write = m_LedLevelDirtyCache.Count *2;
					int thisWrite = write > 60 ? 60 : write;
					ConstructPacketHeader(writer, (byte)PanelDefs.PanelCommands.SetLevelLeds, (ushort)thisWrite);

					foreach (var LoopVariable in m_LedLevelDirtyCache)
					{
						// When the writer reaches a 64-byte boundary, the stream grows by a block
						// and a new header is written for the remaining payload.
						if (m.Position % 64 == 0)
						{
							thisWrite = write > 60 ? 60 : write;
							m.SetLength(m.Length + 64);
							ConstructPacketHeader(writer, (byte)PanelDefs.PanelCommands.SetLevelLeds, (ushort)thisWrite);
						}

						writer.Write((byte)LoopVariable.Key);
						writer.Write(LoopVariable.Value);
						write -= 2;
                    }

					m_LedLevelDirtyCache.Clear();
				}
                // The whole multi-block stream is written in one call after the lock is released.
                WriteToPipe(m);
			}
        }

        /// <summary>
        /// Without tri-state, each entry is group index and on/off mask, sent as SwitchLeds. With
        /// TriStateLedsEnabled, the brightness mask is added as a third byte and the command
        /// becomes SwitchLedLevel.
        /// </summary>
        private void TransmitTriStateLeds()
        {
            if (m_BinaryStateDirtyCache.Count > 0)
            {
                MemoryStream m;
                lock (m_BinaryStateDirtyCache)
                {
                    PanelDefs.PanelCommands cmd = PanelDefs.PanelCommands.SwitchLeds;
                    if (TriStateLedsEnabled)
                    {
                        cmd = PanelDefs.PanelCommands.SwitchLedLevel;
                    }

                    m = new MemoryStream(64);
                    BinaryWriter writer = new BinaryWriter(m);

                    int write = m_BinaryStateDirtyCache.Count *(TriStateLedsEnabled ? 3 : 2);
                    int thisWrite = write > 60 ? 60 : write;
                    ConstructPacketHeader(writer, (byte)cmd, (ushort)thisWrite);

                    foreach (var LoopVariable in m_BinaryStateDirtyCache)
                    {
                        if (m.Position % 64 == 0)
                        {
                            thisWrite = write > 60 ? 60 : write;
                            m.SetLength(m.Length + 64);
                            ConstructPacketHeader(writer, (byte)cmd, (ushort)thisWrite);
                        }

                        writer.Write((byte)LoopVariable.Key);
                        writer.Write(LoopVariable.Value);
                        if (TriStateLedsEnabled)
                        {
                            byte value = 0xff;
							// Reads the brightness mask that BinaryLedOnOff stored for the same
							// group.
							m_BinaryBrightnessCache.TryGetValue(LoopVariable.Key, out value);
                            writer.Write(value);
                        }
                        write -= TriStateLedsEnabled ? 3 : 2;
                    }

                    m_BinaryStateDirtyCache.Clear();
                }
                WriteToPipe(m);
            }
        }

        /// <summary>
        /// Each entry is four bytes: item id, then red, green and blue. It uses the same 64-byte
        /// blocks and 60-byte size cap as TransmitLeds.
        /// </summary>
        private void TransmitLedColours()
        {
            if (m_LedColourStateDirtyCache.Count > 0)
            {
                MemoryStream m;
                lock (m_LedColourStateDirtyCache)
                {
                    PanelDefs.PanelCommands cmd = PanelDefs.PanelCommands.LedColour;
                    if (TriStateLedsEnabled)
                    {
                        cmd = PanelDefs.PanelCommands.LedColour;
                    }

                    m = new MemoryStream(64);
                    BinaryWriter writer = new BinaryWriter(m);

                    int write = m_LedColourStateDirtyCache.Count * 4;
                    int thisWrite = write > 60 ? 60 : write;
                    ConstructPacketHeader(writer, (byte)cmd, (ushort)thisWrite);

                    foreach (var LoopVariable in m_LedColourStateDirtyCache)
                    {
                        if (m.Position % 64 == 0)
                        {
                            thisWrite = write > 60 ? 60 : write;
                            m.SetLength(m.Length + 64);
                            ConstructPacketHeader(writer, (byte)cmd, (ushort)thisWrite);
                        }

                        writer.Write((byte)LoopVariable.Key);
                        writer.Write(LoopVariable.Value.Red);
                        writer.Write(LoopVariable.Value.Green);
                        writer.Write(LoopVariable.Value.Blue);
                        write -= 4;
                    }

                    m_LedColourStateDirtyCache.Clear();
                }
                WriteToPipe(m);
            }
        }

		/// <summary>
		/// Called after each parsed packet, so fader moves reach handlers once per packet rather
		/// than once per item.
		/// </summary>
		protected void FireChanges()
		{
			if (m_FaderChanges.Count > 0)
			{
				RaiseFaderMoved(m_FaderChanges);
				m_FaderChanges.Clear();
			}
		}

        /// <summary>
        /// Clearing the key and roller caches makes the resent states compare against zero, so
        /// every set key bit and non-zero roller nibble raises again. Fader tracking is kept.
        /// </summary>
        public override void RequestResend()
        {
            lock (m_KeyStateCache) { m_KeyStateCache.Clear(); }
            lock (m_RollerStateCache) { m_RollerStateCache.Clear(); }
            base.RequestResend();
        }

        public void SetHysteresis(int precision)
        {
            SendCommand(PanelDefs.PanelCommands.SetHysteresis, new byte[] { 8 });
        }

        /// <summary>
        /// Static key objects that identify each event in the inherited Events store, shared by all
        /// instances.
        /// </summary>
        private static object m_EventFaderMoved = new object();
        private static object m_EventKeyCode = new object();
        private static object m_EventWheelMoved = new object();
        private static object m_EventWheelVelocity = new object();
        private static object m_EventRollerMoved = new object();


        /// <summary>
        /// Counts pulses since the last velocity calculation.
        /// </summary>
        private int m_PulsePeriod = 0;
        private List<FaderValue> m_FaderChanges;
        /// <summary>
        /// Backing store for CurrentFaderLevels: the latest FaderValue per fader id, which also
        /// serves as the lock for the pending fader batch.
        /// </summary>
        private Dictionary<int, FaderValue> CurrentLevelsHashTable;
    }
}
