// Stand-in for the panel hardware on the stand-in USB bus (see WinUsbManager.cs): one simulated
// panel from the panel list. It answers the panel protocol of 006's PanelDefs (and the boot
// loader's EEPROM/flash protocol) from the values of its line in the list, keeps and prints what
// the host writes to it, and sends the host the input lines given to it. It answers no
// hardware-lock token.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Weltezo.WinUSB
{
    internal class SimulatedPanel
    {
        // One 1-bit screen layer (PanelDefs.ScreenBufferAddresses).
        private const int LayerSize = 9600;

        private readonly WinUsbManager bus;
        private readonly object sync = new object();
        private readonly ushort productId, revision, bootProductId;
        private readonly byte interfaceNumber, chipRevision;
        private readonly byte[] configuration, serial, mac, ip, mask, gateway;
        private readonly List<int> endpoints = new List<int>();
        private readonly HashSet<int> interruptEndpoints = new HashSet<int>();
        private readonly byte[] eeprom = Enumerable.Repeat((byte)0xFF, 256).ToArray();
        private readonly byte[] flash = Enumerable.Repeat((byte)0xFF, 0x8000).ToArray();

        private SimulatedDevice device;
        private bool frozen;
        private int mainEndpoint = -1;
        private TimeSpan clockOffset;
        private DateTime poweredOn;

        // the panel's controls
        private readonly Dictionary<int, byte> keys = new Dictionary<int, byte>();
        private readonly Dictionary<int, byte> faders = new Dictionary<int, byte>();
        private readonly Dictionary<int, byte> rollers = new Dictionary<int, byte>();
        private readonly int[] ups = { 0, 100, 0, 0, 0, 0, 0, 0, 0 };

        // what the host wrote
        private readonly Dictionary<int, int> ledLevels = new Dictionary<int, int>();
        private readonly Dictionary<int, string> ledStates = new Dictionary<int, string>();
        private readonly Dictionary<int, Color> ledColours = new Dictionary<int, Color>();
        private readonly Dictionary<int, byte[]> dmx = new Dictionary<int, byte[]>();
        private readonly byte[] dmxDirections = { 1, 1, 1, 1 };
        private readonly Dictionary<int, byte[]> edidLive = new Dictionary<int, byte[]>();
        private readonly Dictionary<int, byte[]> edidUser = new Dictionary<int, byte[]>();
        private readonly Dictionary<byte, byte> controls = new Dictionary<byte, byte>();
        private readonly Dictionary<int, int[]> screenSettings = new Dictionary<int, int[]>();
        private readonly int[] quarterFrames = new int[8];
        private bool quarterFrameNext;
        private string timecode;

        // screen memory
        private readonly int width, height, bits, layers;
        private readonly bool fetch, reverse;
        private readonly byte[] screen;
        private int cursor, rawPending = -1, rawEndpoint;
        private byte visibility;

        public SimulatedPanel(WinUsbManager bus, string[] fields)
        {
            this.bus = bus;
            Name = fields[0];
            var values = fields.Skip(1).Select(f => f.Split(new[] { '=' }, 2))
                .ToDictionary(f => f[0].ToLowerInvariant(), f => f.Length > 1 ? f[1] : "");
            Func<string, string, string> value = (key, fallback) =>
            {
                string text;
                if (values.TryGetValue(key, out text))
                    return text;
                if (fallback == null)
                    throw new FormatException(key + "= is missing");
                return fallback;
            };

            productId = (ushort)Number(value("pid", null));
            int id = Number(value("id", null));
            interfaceNumber = (byte)Number(value("interface", "0"));
            revision = (ushort)Number(value("revision", "0x0100"));
            bootProductId = (ushort)Number(value("boot", "0x0210"));
            chipRevision = (byte)Number(value("chip", "1"));
            configuration = Hex(value("config", "FFFFFF00000000000000000000000000"));
            serial = Hex(value("serial", "00000000"));
            mac = Hex(value("mac", "00-00-00-00-00-00"));
            ip = IPAddress.Parse(value("ip", "0.0.0.0")).GetAddressBytes();
            mask = IPAddress.Parse(value("mask", "0.0.0.0")).GetAddressBytes();
            gateway = IPAddress.Parse(value("gateway", "0.0.0.0")).GetAddressBytes();
            foreach (var pipe in value("pipes", "81,01,82,02,83,03,84,04,85,05").Split(','))
            {
                int endpoint = Convert.ToInt32(pipe.TrimEnd('i'), 16);
                endpoints.Add(endpoint);
                if (pipe.EndsWith("i"))
                    interruptEndpoints.Add(endpoint);
            }

            // EEPROM as the boot loader reads it: board type and index (the panel id), the software
            // and boot versions, and the boot flag (0xFF: start in the boot loader).
            eeprom[0x00] = (byte)(id & 0xF0);
            eeprom[0x01] = (byte)(id & 0x0F);
            WriteText(0x20, value("version", "1.0.0"));
            WriteText(0xD0, value("bootversion", "1.0"));
            eeprom[0xFF] = 0xFC;

            var size = value("screen", "0x0x1x0").Split('x').Select(int.Parse).ToArray();
            width = size[0];
            height = size[1];
            bits = size.Length > 2 ? size[2] : 1;
            layers = size.Length > 3 ? size[3] : (bits == 1 ? 3 : 1);
            fetch = value("fetch", "no") == "yes";
            reverse = value("reverse", "no") == "yes";
            screen = new byte[LayerStride * layers];
        }

        public string Name { get; private set; }

        private int LayerStride { get { return bits == 1 ? LayerSize : width * height; } }
        private byte PanelId { get { return (byte)(eeprom[0] + (eeprom[1] & 0x0F)); } }
        private DateTime Now { get { return DateTime.Now + clockOffset; } }

        internal void Print(string format, params object[] args)
        {
            WinUsbManager.Print(Name + ": " + format, args);
        }

        #region Plugging

        internal void Plug()
        {
            SimulatedDevice attached;
            lock (sync)
            {
                if (device != null)
                    return;
                bool boot = eeprom[0xFF] == 0xFF;
                device = boot
                    ? new SimulatedDevice(this, bootProductId, 0, productId, true, new[] { 0x81, 0x01 }, new int[0])
                    : new SimulatedDevice(this, productId, interfaceNumber, revision, false, endpoints, interruptEndpoints);
                mainEndpoint = -1;
                rawPending = -1;
                poweredOn = Now;
                attached = device;
            }
            Print("plugged in{0}", attached.BootMode ? " in boot mode" : "");
            bus.Attach(attached);
        }

        internal void Unplug()
        {
            SimulatedDevice detached;
            lock (sync)
            {
                detached = device;
                device = null;
                if (detached == null)
                    return;
                detached.Unplug();
            }
            Print("unplugged");
            bus.Detach(detached);
        }

        /// <summary>The panel restarts: it leaves the bus and comes back, in the mode its boot flag says.</summary>
        private void Restart()
        {
            Task.Run(() =>
            {
                Thread.Sleep(100);
                Unplug();
                Thread.Sleep(300);
                Plug();
            });
        }

        internal bool Reset(SimulatedDevice from)
        {
            if (from != device)
                return false;
            Print("reset by the host");
            Restart();
            return true;
        }

        internal bool Suspend(SimulatedDevice from)
        {
            if (from != device)
                return false;
            Print("suspended by the host: answers nothing until thawed");
            frozen = true;
            return true;
        }

        #endregion

        #region What the host writes

        internal void Written(SimulatedDevice from, SimulatedPipe pipe, byte[] data, int length)
        {
            lock (sync)
            {
                if (from != device || frozen)
                    return;
                if (from.BootMode)
                {
                    BootCommand(pipe, data, length);
                }
                else if (rawPending >= 0 && (pipe.EndpointId & 0x7F) != rawEndpoint)
                {
                    ScreenData(data, length);
                }
                else
                {
                    // A write holds one packet, or several each starting on a 64-byte boundary.
                    for (int offset = 0; offset + 4 <= length;)
                    {
                        byte command = data[offset + 1];
                        int size = (data[offset + 2] << 8) | data[offset + 3];
                        bool sized = !new byte[] { 0x4D, 0x5A, 0x6B, 0x6E, 0x6F, 0x80 }.Contains(command);
                        int count = Math.Min(length - offset - 4, sized ? size : 60);
                        var payload = new byte[Math.Max(count, 0)];
                        Array.Copy(data, offset + 4, payload, 0, payload.Length);
                        try
                        {
                            Command(pipe, command, size, payload);
                        }
                        catch (Exception e)
                        {
                            Print("command 0x{0:X2} {1}: {2}", command, Hex(payload), e.Message);
                        }
                        offset += sized ? (size + 4 + 63) / 64 * 64 : 64;
                    }
                }
            }
        }

        private void Command(SimulatedPipe pipe, byte command, int size, byte[] p)
        {
            switch (command)
            {
                case 0x4C: // GetVersion: the pipe it comes on is the panel's main pipe
                    mainEndpoint = pipe.EndpointId & 0x7F;
                    Reply(pipe, command, ReadText(0x20));
                    Print("asked for its version: {0}", Encoding.ASCII.GetString(ReadText(0x20)).TrimEnd('\0'));
                    break;
                case 0x5C: Reply(pipe, command, ReadText(0xD0)); break;
                case 0x5E: Reply(pipe, command, chipRevision); break;
                case 0x5F: Reply(pipe, command, configuration); break;
                case 0x61: Reply(pipe, command, serial); break;
                case 0x62: Reply(pipe, command, mac); break;
                case 0x6E: Reply(pipe, command, new byte[] { 0 }.Concat(ip).Concat(mask).Concat(gateway).ToArray()); break;
                case 0x58: Reply(pipe, command, p.Take(1).ToArray()); break; // Poll: the token comes back
                case 0x6C:
                    Array.Copy(p, serial, Math.Min(p.Length, serial.Length));
                    Print("serial number set to {0}", BitConverter.ToString(serial).Replace("-", ""));
                    break;
                case 0x6F:
                    Array.Copy(p, 1, ip, 0, 4);
                    Array.Copy(p, 5, mask, 0, 4);
                    Array.Copy(p, 9, gateway, 0, 4);
                    Print("IP address set to {0} mask {1} gateway {2}", new IPAddress(ip), new IPAddress(mask), new IPAddress(gateway));
                    break;
                case 0x56: // Resend: the state of every control again
                    Print("asked to resend its controls");
                    Send(ControlReport(keys.Select(k => new[] { (byte)(0x60 | k.Key), k.Value })
                        .Concat(faders.Select(f => new[] { (byte)(0x40 | f.Key), f.Value }))
                        .Concat(rollers.Select(r => new[] { (byte)(0xC0 | r.Key), r.Value }))));
                    break;
                case 0x3B: // EnterBoot: set the boot flag and restart into the boot loader
                    Print("entering boot mode");
                    eeprom[0xFF] = 0xFF;
                    Restart();
                    break;
                case 0x4E:
                    Print("hardware-lock token received: not answered");
                    break;
                case 0x4A: // SetLevelLeds: LED id, level
                    for (int i = 0; i + 1 < p.Length; i += 2)
                        ledLevels[p[i]] = p[i + 1];
                    Print("LED levels {0}", Pairs(p, 2, e => e[0] + "=" + e[1]));
                    break;
                case 0x3F: // SwitchLeds: byte of 8 LEDs, on bits
                case 0x60: // SwitchLedLevel: byte of 8 LEDs, on bits, full-brightness bits
                    int step = command == 0x60 ? 3 : 2;
                    var changed = new List<string>();
                    for (int i = 0; i + step - 1 < p.Length; i += step)
                        for (int bit = 0; bit < 8; bit++)
                        {
                            int led = (p[i] - 1) * 8 + bit + 1;
                            string state = (p[i + 1] & (1 << bit)) == 0 ? "off" : (step == 3 && (p[i + 2] & (1 << bit)) == 0 ? "half" : "on");
                            string old;
                            if (!ledStates.TryGetValue(led, out old) || old != state)
                                changed.Add(led + "=" + state);
                            ledStates[led] = state;
                        }
                    Print("LEDs {0}", string.Join(" ", changed));
                    break;
                case 0x65: // LedColour: LED id, red, green, blue
                    for (int i = 0; i + 3 < p.Length; i += 4)
                        ledColours[p[i]] = Color.FromArgb(p[i + 1], p[i + 2], p[i + 3]);
                    Print("LED colours {0}", Pairs(p, 4, e => string.Format("{0}=#{1:X2}{2:X2}{3:X2}", e[0], e[1], e[2], e[3])));
                    break;
                case 0x63: // FaderLevel: fader id, level, speed (big-endian)
                    for (int i = 0; i + 5 < p.Length; i += 6)
                        faders[p[i]] = p[i + 1];
                    Print("faders moved {0}", Pairs(p, 6, e => string.Format("{0}={1} (speed {2})", e[0], e[1], (e[2] << 24) | (e[3] << 16) | (e[4] << 8) | e[5])));
                    break;
                case 0x4F: ScreenCommand(pipe, size, p); break;
                case 0x50: // ScreenContrast: level (, screen)
                    Settings(p.Length > 1 ? p[1] : 0)[0] = p[0];
                    Print("screen {0} contrast {1}", p.Length > 1 ? p[1] : 0, p[0]);
                    break;
                case 0x51: // LampIntensity: 10-bit level
                    Settings(0)[2] = (p[0] << 8) | p[1];
                    Print("lamp intensity {0}/1023", (p[0] << 8) | p[1]);
                    break;
                case 0x52: // ScreenBacklight: 10-bit brightness (, screen)
                    Settings(p.Length > 2 ? p[2] : 0)[1] = (p[0] << 8) | p[1];
                    Print("screen {0} brightness {1}/1023", p.Length > 2 ? p[2] : 0, (p[0] << 8) | p[1]);
                    break;
                case 0x5B: // GetParameters: contrast, brightness, lamp (, screen)
                    var settings = Settings(p.Length > 0 ? p[0] : 0);
                    Reply(pipe, command, new[] { (byte)settings[0], (byte)(settings[1] >> 8), (byte)settings[1], (byte)(settings[2] >> 8), (byte)settings[2] }.Concat(p.Take(1)).ToArray());
                    break;
                case 0x5D: // ScreenStrobe: mode, low, high, trigger, phase (16 bits each) (, screen)
                    Print("screen {0} backlight strobe mode {1} low {2} high {3} trigger 0x{4:X4} phase 0x{5:X4}", p.Length > 9 ? p[9] : 0, p[0],
                        (p[1] << 8) | p[2], (p[3] << 8) | p[4], (p[5] << 8) | p[6], (p[7] << 8) | p[8]);
                    break;
                case 0x4D: // SendDmxA / SendDmxB: 1-based address (513 per port), length, levels
                case 0x5A:
                    DmxOut((command == 0x5A ? 2 : 1) + (size - 1) / 513, (size - 1) % 513, p.Skip(1).Take(p[0]).ToArray());
                    break;
                case 0x80: break; // DMX frame synchronisation pulse
                case 0x59: DmxControl(pipe, p); break;
                case 0x55: MidiOut(p); break;
                case 0x74: // RdmDiscovery: port, mode, parameters; no RDM device answers on the simulated line
                    Print("RDM discovery on port {0}: {1}", p[0], Hex(p.Skip(1)));
                    if (p.Length > 1 && p[1] != 1)
                        Reply(pipe, command, p[0], 3, 1, 0);
                    break;
                case 0x68: Reply(pipe, command, UpsReport()); break;
                case 0x69: // SetTime
                    clockOffset = ReadTime(p, 0) - DateTime.Now;
                    Print("clock set to {0:yyyy-MM-dd HH:mm:ss}", Now);
                    break;
                case 0x70: // Control: command, value; the panel confirms the value
                    controls[p[0]] = p[1];
                    Reply(pipe, command, p[0], p[1]);
                    Print("control {0} = {1}", p[0], p[1]);
                    break;
                case 0x6B: Edid(pipe, (byte)(size >> 8), (byte)size, p); break;
                default:
                    Print("command 0x{0:X2} size {1}: {2}", command, size, Hex(p));
                    break;
            }
        }

        private int[] Settings(int screenId)
        {
            int[] settings;
            if (!screenSettings.TryGetValue(screenId, out settings))
                screenSettings[screenId] = settings = new[] { 128, 1023, 1023 };
            return settings;
        }

        private void ScreenCommand(SimulatedPipe pipe, int size, byte[] p)
        {
            switch (p[0])
            {
                case 0x46: // SetCursor; a fetching panel asks for the layer there over the bulk pipe
                    cursor = p[1] | (p[2] << 8);
                    if (fetch && cursor < screen.Length)
                    {
                        rawPending = cursor;
                        rawEndpoint = pipe.EndpointId & 0x7F;
                        Reply(pipe, 0x4F, 0x46, p[1], p[2]);
                    }
                    break;
                case 0x59: // ShowScreen: two bits per layer
                    if (visibility != p[1])
                        Print("screen layers shown: mask 0x{0:X2}", p[1]);
                    visibility = p[1];
                    break;
                case 0x01: // WriteImage: the image follows over the bulk pipe
                    rawPending = 0;
                    rawEndpoint = pipe.EndpointId & 0x7F;
                    break;
                case 0xFF: // one row of image data at the cursor
                    int count = Math.Min(size - 1, p.Length - 1);
                    if (cursor + count <= screen.Length)
                    {
                        Array.Copy(p, 1, screen, cursor, count);
                        if (cursor % LayerStride == 0)
                            Print("screen layer {0} being written", cursor / LayerStride);
                    }
                    cursor += count;
                    break;
            }
        }

        private void ScreenData(byte[] data, int length)
        {
            int count = Math.Min(length, screen.Length - rawPending);
            Array.Copy(data, 0, screen, rawPending, count);
            Print("screen layer {0} written ({1} bytes)", string.Join(",", Enumerable.Range(rawPending / LayerStride, (count + LayerStride - 1) / LayerStride)), count);
            rawPending = -1;
        }

        private void DmxOut(int port, int start, byte[] levels)
        {
            byte[] universe;
            if (!dmx.TryGetValue(port, out universe))
                dmx[port] = universe = new byte[512];
            var changed = new List<string>();
            for (int i = 0; i < levels.Length && start + i < universe.Length; i++)
            {
                if (universe[start + i] != levels[i])
                    changed.Add((start + i + 1) + "=" + levels[i]);
                universe[start + i] = levels[i];
            }
            if (changed.Count > 0)
                Print("DMX out port {0}: {1}{2}", port, string.Join(" ", changed.Take(16)), changed.Count > 16 ? string.Format(" (+{0} more)", changed.Count - 16) : "");
        }

        private void DmxControl(SimulatedPipe pipe, byte[] p)
        {
            switch (p[0])
            {
                case 11: // RequestPortState: port, then one direction byte for each port (1: output)
                    Reply(pipe, 0x59, new byte[] { 11, p[1] }.Concat(dmxDirections).ToArray());
                    break;
                case 1: // TxBreak, TxAutoRx: transmit (TxAutoRx of 0 frames: receive); Rx: receive
                case 2:
                case 3:
                    bool input = p[0] == 3 || (p[0] == 2 && p.Length > 2 && p[2] == 0);
                    if (p[1] >= 1 && p[1] <= dmxDirections.Length)
                        dmxDirections[p[1] - 1] = (byte)(input ? 0 : 1);
                    Print("DMX port {0} set to {1}", p[1], input ? "input" : "output");
                    break;
                default:
                    Print("DMX control {0} port {1}: {2}", p[0], p[1], Hex(p.Skip(2)));
                    break;
            }
        }

        private void MidiOut(byte[] p)
        {
            var other = new List<byte>();
            foreach (var value in p)
            {
                if (quarterFrameNext)
                {
                    // MIDI time code quarter frame: piece number, then four bits of the time.
                    quarterFrameNext = false;
                    quarterFrames[value >> 4 & 7] = value & 0x0F;
                    if (value >> 4 == 7)
                    {
                        string time = string.Format("{0:00}:{1:00}:{2:00}", quarterFrames[6] | (quarterFrames[7] & 1) << 4,
                            quarterFrames[4] | (quarterFrames[5] & 3) << 4, quarterFrames[2] | (quarterFrames[3] & 3) << 4);
                        if (time != timecode)
                            Print("MIDI timecode out {0}:{1:00}", time, quarterFrames[0] | (quarterFrames[1] & 1) << 4);
                        timecode = time;
                    }
                }
                else if (value == 0xF1)
                    quarterFrameNext = true;
                else
                    other.Add(value);
            }
            if (other.Count > 0)
                Print("MIDI out {0}", Hex(other));
        }

        private void Edid(SimulatedPipe pipe, byte command, byte edidId, byte[] p)
        {
            byte[] live, user;
            if (!edidLive.TryGetValue(edidId, out live))
                edidLive[edidId] = live = new byte[256];
            if (!edidUser.TryGetValue(edidId, out user))
                edidUser[edidId] = user = new byte[256];
            switch (command)
            {
                case 0xF9: // LoadData: offset, length (big-endian), bytes
                    int offset = (p[0] << 8) | p[1], length = (p[2] << 8) | p[3];
                    Array.Copy(p, 4, live, offset, Math.Min(length, Math.Min(p.Length - 4, 256 - offset)));
                    Print("EDID {0} bytes {1}..{2} loaded", edidId, offset, offset + length - 1);
                    break;
                case 0xFD: // BurnUser
                case 0xFF: // CopyBurn
                    Array.Copy(live, user, 256);
                    Print("EDID {0} burnt to the user memory: {1}", edidId, BitConverter.ToString(user).Replace("-", ""));
                    break;
                case 0xFB: // ReadInternal, ReadExternal: the memory in blocks of 56 bytes
                case 0xFA:
                    var memory = command == 0xFB ? user : live;
                    Send(device.InPipe(pipe.EndpointId & 0x7F), Slots(Enumerable.Range(0, 5).Select(i => Packet(0x6B, (command << 8) | edidId,
                        new[] { (byte)0, (byte)(i * 56), (byte)0, (byte)Math.Min(56, 256 - i * 56) }.Concat(memory.Skip(i * 56).Take(56)).ToArray()))));
                    break;
                default:
                    Print("EDID {0} command 0x{1:X2}", edidId, command);
                    break;
            }
        }

        private byte[] UpsReport()
        {
            var report = new MemoryStream();
            report.Write(ups.Take(6).Select(v => (byte)v).ToArray(), 0, 6);
            foreach (var value in ups.Skip(6))
            {
                report.WriteByte((byte)(value >> 8));
                report.WriteByte((byte)value);
            }
            WriteTime(report, Now);
            WriteTime(report, DateTime.MinValue);
            WriteTime(report, poweredOn);
            return report.ToArray();
        }

        /// <summary>The boot loader: command, length, 24-bit address, data.</summary>
        private void BootCommand(SimulatedPipe pipe, byte[] d, int length)
        {
            if (d[0] == 0xFF)
            {
                Print("boot loader reset: starts in {0}", eeprom[0xFF] == 0xFF ? "boot mode" : "normal mode");
                Restart();
                return;
            }
            int count = d[1], address = d[2] | d[3] << 8 | d[4] << 16;
            bool inEeprom = address >= 0xF00000;
            var memory = inEeprom ? eeprom : flash;
            address &= inEeprom ? 0xFF : 0x7FFF;
            count = Math.Min(count, memory.Length - address);
            switch (d[0])
            {
                case 0x01: // ReadFlash, ReadEEData
                case 0x04:
                    var reply = new byte[5 + count];
                    Array.Copy(d, reply, 5);
                    Array.Copy(memory, address, reply, 5, count);
                    Send(device.InPipe(pipe.EndpointId & 0x7F), reply);
                    break;
                case 0x02: // WriteFlash, WriteEEData
                case 0x05:
                    Array.Copy(d, 5, memory, address, Math.Min(count, length - 5));
                    if (inEeprom)
                        Print("EEPROM 0x{0:X2} written: {1}", address, BitConverter.ToString(d, 5, Math.Min(count, length - 5)));
                    break;
                case 0x03: // EraseFlash: 64-byte blocks
                    for (int i = address & ~63; i < Math.Min(flash.Length, (address & ~63) + 64 * Math.Max(count, 1)); i++)
                        flash[i] = 0xFF;
                    break;
                default:
                    Print("boot command 0x{0:X2}", d[0]);
                    break;
            }
        }

        #endregion

        #region Input a person gives the panel

        internal void Input(string command, string[] args)
        {
            lock (sync)
            {
                switch (command)
                {
                    case "plug": Task.Run(() => Plug()); return;
                    case "unplug": Task.Run(() => Unplug()); return;
                    case "freeze": frozen = true; Print("frozen: answers nothing"); return;
                    case "thaw": frozen = false; Print("answers again"); return;
                    case "png": SaveScreen(int.Parse(args[0]), args[1]); return;
                }

                if (frozen)
                    throw new InvalidOperationException("the panel is frozen");
                switch (command)
                {
                    case "key": // key number (1-based), down|up
                        int key = int.Parse(args[0]) - 1, item = key / 8 + 1;
                        byte state;
                        keys.TryGetValue(item, out state);
                        keys[item] = state = args[1] == "down" ? (byte)(state | 1 << key % 8) : (byte)(state & ~(1 << key % 8));
                        Send(ControlReport(new[] { new[] { (byte)(0x60 | item), state } }));
                        break;
                    case "fader": // fader id, level 0..255
                        int fader = int.Parse(args[0]);
                        faders[fader] = byte.Parse(args[1]);
                        Send(ControlReport(new[] { new[] { (byte)(0x40 | fader), faders[fader] } }));
                        break;
                    case "wheel": // wheel id, steps -127..128
                        Send(ControlReport(new[] { new[] { (byte)(0xA0 | int.Parse(args[0])), (byte)int.Parse(args[1]) } }));
                        break;
                    case "roller": // roller id (two to a byte), position 1..15
                        int roller = int.Parse(args[0]) - 1, position = int.Parse(args[1]);
                        byte both;
                        rollers.TryGetValue(roller / 2, out both);
                        rollers[roller / 2] = both = roller % 2 == 0 ? (byte)((both & 0xF0) | position) : (byte)((both & 0x0F) | position << 4);
                        Send(ControlReport(new[] { new[] { (byte)(0xC0 | roller / 2), both } }));
                        break;
                    case "dmx": // port, start address (1-based), levels
                        var levels = args.Skip(2).Select(byte.Parse).ToArray();
                        int address = (int.Parse(args[0]) - 1) * 513 + int.Parse(args[1]);
                        Send(Slots(Enumerable.Range(0, (levels.Length + 58) / 59).Select(i => levels.Skip(i * 59).Take(59).ToArray())
                            .Select((chunk, i) => Packet(0x4D, address + i * 59, new[] { (byte)chunk.Length }.Concat(chunk).ToArray()))));
                        break;
                    case "midi": // MIDI bytes in hex
                        var midi = Hex(string.Concat(args));
                        for (int i = 0; i < midi.Length; i += 60)
                            Send(Packet(0x55, Math.Min(60, midi.Length - i), midi.Skip(i).Take(60).ToArray()));
                        break;
                    case "ups": // state, level %, minutes [, discharge rate, warning %, critical %, volts, amps, watts]
                        var report = args.Select(a => double.Parse(a, CultureInfo.InvariantCulture)).ToArray();
                        var scale = new[] { 1, 1, 1, 10, 1, 1, 1000, 1000, 100 };
                        for (int i = 0; i < report.Length && i < ups.Length; i++)
                            ups[i] = (int)Math.Round(report[i] * scale[i]);
                        Send(Packet(0x68, UpsReport().Length, UpsReport()));
                        break;
                    case "raw": // a whole packet in hex
                        Send(Hex(string.Concat(args)));
                        break;
                    default:
                        throw new ArgumentException("unknown input");
                }
                Print("{0} {1} sent", command, string.Join(" ", args));
            }
        }

        /// <summary>NormalRun packets of item id and value pairs, 30 pairs to a packet.</summary>
        private byte[] ControlReport(IEnumerable<byte[]> items)
        {
            return Slots(items.Select((item, i) => new { item, i }).GroupBy(x => x.i / 30)
                .Select(g => g.SelectMany(x => x.item).ToArray()).Select(pairs => Packet(0x30, pairs.Length, pairs)));
        }

        private void SaveScreen(int layer, string path)
        {
            using (var image = new Bitmap(width, height))
            {
                int row = bits == 1 ? (width + 7) / 8 : width;
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        int column = bits == 1 ? x / 8 : x;
                        int at = layer * LayerStride + y * row + (reverse ? row - 1 - column : column);
                        int level = bits == 1 ? ((screen[at] & (0x80 >> x % 8)) != 0 ? 0 : 255) : screen[at];
                        image.SetPixel(x, y, Color.FromArgb(level, level, level));
                    }
                image.Save(path, ImageFormat.Png);
            }
            Print("screen layer {0} saved to {1}", layer, path);
        }

        #endregion

        #region Packets

        private byte[] Packet(byte command, int size, byte[] payload)
        {
            return new[] { PanelId, command, (byte)(size >> 8), (byte)size }.Concat(payload).ToArray();
        }

        private void Reply(SimulatedPipe pipe, byte command, params byte[] payload)
        {
            Send(device.InPipe(pipe.EndpointId & 0x7F), Packet(command, payload.Length, payload));
        }

        /// <summary>Sends input on the main pipe, the one the host asks for the version on.</summary>
        private void Send(byte[] transfer)
        {
            if (device == null || device.BootMode)
                throw new InvalidOperationException("the panel is not attached in normal mode");
            Send(device.InPipe(mainEndpoint), transfer);
        }

        private void Send(SimulatedPipe pipe, byte[] transfer)
        {
            if (pipe != null)
                pipe.Send(transfer);
            else
                Print("the host reads no pipe: {0} bytes not sent", transfer.Length);
        }

        /// <summary>Packets in one transfer, each starting on a 64-byte boundary.</summary>
        private static byte[] Slots(IEnumerable<byte[]> packets)
        {
            var transfer = new MemoryStream();
            foreach (var packet in packets)
            {
                transfer.SetLength((transfer.Length + 63) / 64 * 64);
                transfer.Seek(0, SeekOrigin.End);
                transfer.Write(packet, 0, packet.Length);
            }
            return transfer.ToArray();
        }

        private static string Hex(IEnumerable<byte> bytes)
        {
            return string.Join(" ", bytes.Select(b => b.ToString("X2")));
        }

        private static string Pairs(byte[] p, int step, Func<byte[], string> format)
        {
            return string.Join(" ", Enumerable.Range(0, p.Length / step).Select(i => format(p.Skip(i * step).Take(step).ToArray())));
        }

        private void WriteText(int address, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text.Replace('_', ' '));
            Array.Copy(bytes, 0, eeprom, address, Math.Min(bytes.Length, 31));
            eeprom[address + Math.Min(bytes.Length, 31)] = 0;
        }

        private byte[] ReadText(int address)
        {
            int end = Array.FindIndex(eeprom, address, b => b == 0 || b == 0xFF);
            return eeprom.Skip(address).Take(end - address).Concat(new byte[] { 0 }).ToArray();
        }

        private static void WriteTime(Stream stream, DateTime time)
        {
            var bytes = time == DateTime.MinValue ? new byte[8] : new[] { (byte)(time.Year - 2000), (byte)time.Month, (byte)time.Day, (byte)time.DayOfWeek, (byte)time.Hour, (byte)time.Minute, (byte)time.Second, (byte)0 };
            stream.Write(bytes, 0, 8);
        }

        private static DateTime ReadTime(byte[] p, int at)
        {
            return new DateTime(2000 + p[at], p[at + 1], p[at + 2], p[at + 4], p[at + 5], p[at + 6]);
        }

        private static int Number(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? Convert.ToInt32(text.Substring(2), 16)
                : int.Parse(text, CultureInfo.InvariantCulture);
        }

        private static byte[] Hex(string text)
        {
            text = text.Replace("-", "").Replace(":", "");
            return Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(i * 2, 2), 16)).ToArray();
        }

        #endregion
    }
}
