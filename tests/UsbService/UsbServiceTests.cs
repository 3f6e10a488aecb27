/*
 * Tests the USB panel service in two ways. Most classes call service classes in process: DMX
 * merging, MIDI timecode, the panel software catalogue, the hardware lock, the product-id table,
 * panel clocks, screen bitmap packing, the binary log and event publishing. The others run the
 * service as a program through UsbServiceRig on a simulated USB bus whose panels are each set by
 * one text line. They feed panel events with rig.Input and read the service's output with WaitFor,
 * starting from a LineCount mark when an older line must not count. The Hub, Panels, Leds and
 * Screens clients reach the service over net.tcp, and PanelPacketTests shares one running service
 * across its tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Weltezo.Branolia.UsbExpert;
using Weltezo.Branolia.UsbExpert.Dmx;
using Weltezo.Branolia.UsbExpert.Midi;
using Weltezo.Tests.Common;
using Weltezo.UsbExpert;
using Weltezo.UsbExpert.Dmx;
using Weltezo.WinUSB.Framework;
using Xunit;
using Panels = Weltezo.UsbExpert.Panels;
using UsbPanels = Weltezo.UsbExpert.UsbPanels;

namespace Weltezo.Tests.UsbService
{
    /// <summary>
    /// Each test gives a fresh DmxMuxer two source streams, told apart by the Guids below, and
    /// reads the merged universe from Output.
    /// </summary>
    public class DmxMergeTests
    {
        /// <summary>
        /// Only identities are needed here; the second MergeDmx argument gives each stream its
        /// priority, and the third gives the first channel the levels start at.
        /// </summary>
        private static readonly Guid console = Guid.NewGuid();
        private static readonly Guid desk = Guid.NewGuid();

        [Fact]
        public void HtpTakesTheHighestLevelOfEachChannelAndMarksItForSending()
        {
            var muxer = new DmxMuxer { MergeType = DmxMergeMethod.HtpAscending };
            // The console alone sets the output to {10, 200}; ResetChanges then clears the change
            // marks, so the assertion below sees only what the desk's merge changed.
            muxer.MergeDmx(console, 0, 0, new byte[] { 10, 200 });
            muxer.Output.ResetChanges();

            // HTP per channel: channel 0 is max(10, 100) = 100 and channel 1 is max(200, 50) =
            // 200, so only channel 0 differs from before.
            muxer.MergeDmx(desk, 0, 0, new byte[] { 100, 50 });

            Assert.Equal(new byte[] { 100, 200 }, muxer.Output.DmxData.Take(2));
            // The panel is sent only the changed range of the output.
            Assert.Equal(new[] { 0 }, muxer.Output.ChangedAddresses);
        }

        [Fact]
        public void LtpKeepsTheLatestChangeOfEachChannel()
        {
            var muxer = new DmxMuxer { MergeType = DmxMergeMethod.Ltp };
            // The console sets {10, 20}; the desk then writes 99 to channel 1 alone, starting at
            // address 1, so the output becomes {10, 99}.
            muxer.MergeDmx(console, 0, 0, new byte[] { 10, 20 });
            muxer.MergeDmx(desk, 0, 1, new byte[] { 99 });
            // The same levels again change nothing, so the desk's channel stays.
            muxer.MergeDmx(console, 0, 0, new byte[] { 10, 20 });

            // If an unchanged resend counted as the latest change, channel 1 would be back at 20
            // here.
            Assert.Equal(new byte[] { 10, 99 }, muxer.Output.DmxData.Take(2));
        }

        [Fact]
        public void HighestPriorityStreamOwnsTheWholeUniverse()
        {
            var muxer = new DmxMuxer();
            // Priority 5 for the desk against 1 for the console: the desk's one channel wins, and
            // channel 1 reads 0, not the console's 40, because the lower-priority stream is left
            // out completely, not merged in where the desk is silent.
            muxer.MergeDmx(desk, 5, 0, new byte[] { 200 });
            muxer.MergeDmx(console, 1, 0, new byte[] { 30, 40 });

            Assert.Equal(new byte[] { 200, 0 }, muxer.Output.DmxData.Take(2));
        }
    }

    public class MidiTimecodeTests
    {
        /// <summary>
        /// Builds the time used on both sides of the round trip, 01:02:03:04.
        /// </summary>
        private static MidiTime Time(int hours, int minutes, int seconds, int frames)
        {
            return new MidiTime { Hours = hours, Minutes = minutes, Seconds = seconds, Frames = frames };
        }

        [Fact]
        public void ReaderAssemblesTheTimeTheGeneratorSendsInQuarterFrames()
        {
            var frames = new List<byte>();
            // The semaphore counts quarter frames as the generator raises them on its own timing,
            // so the loop below waits for exactly nine and fails if any takes longer than 2 s.
            using (var sent = new System.Threading.SemaphoreSlim(0))
            using (var generator = new MidiTimecodeGenerator())
            {
                // The list is locked because the handler runs on the generator's thread while the
                // test thread reads the list later.
                generator.NewMidiFrame += b => { lock (frames) { frames.Add(b); } sent.Release(); };
                generator.CurrentTime = Time(1, 2, 3, 4);
                generator.Start();
                for (int i = 0; i < 9; i++)
                    Assert.True(sent.Wait(2000));
                generator.Stop();
            }

            var reader = new MidiTimecodeReader();
            byte[] quarterFrames;
            // Only the first nine are used; more may arrive between the ninth Release and Stop.
            lock (frames) { quarterFrames = frames.Take(9).ToArray(); }
            // Pieces 0..7, then the next run's first piece completes the time.
            Assert.Equal(Enumerable.Range(0, 8).Concat(new[] { 0 }), quarterFrames.Select(b => b >> 4));
            // The reader receives pieces 0 to 7 and then 0 again, and the assertions show it gives
            // the full time and a 25 fps rate only from that sequence.
            foreach (byte b in quarterFrames)
                reader.ReadQuarterFrame(b);

            Assert.Equal("01:02:03:04", reader.CurrentTime.ToString());
            Assert.Equal(25, reader.CurrentTime.FrameRate);
        }

        [Fact]
        public void ReaderFollowsTimecodeRunningBackwards()
        {
            // 01:02:03:04 at 25 fps: piece << 4 | nibble, piece 7 carrying hour bit 4 and the rate.
            byte[] pieces = { 0x04, 0x10, 0x23, 0x30, 0x42, 0x50, 0x61, 0x72 };
            var reader = new MidiTimecodeReader();

            // The order 7, 6, ..., 0 and then 7 again runs through the pieces backwards, and the
            // repeated piece 7 finishes the second run; the reader must set Reverse and still put
            // the same time together.
            foreach (byte b in Enumerable.Reverse(pieces).Concat(new[] { pieces[7] }))
                reader.ReadQuarterFrame(b);

            Assert.True(reader.Reverse);
            Assert.Equal("01:02:03:04", reader.CurrentTime.ToString());
        }
    }

    public class PanelSoftwareCatalogueTests
    {
        /// <summary>
        /// CallerFilePath fills in this source file's path at compile time, so the data folder is
        /// found next to the test source, not next to the build output.
        /// </summary>
        private static string SoftwareFolder([System.Runtime.CompilerServices.CallerFilePath] string here = "")
        {
            return Path.Combine(Path.GetDirectoryName(here), "data", "Panel Software");
        }

        [Fact]
        public void FindsHexSoftwareByPanelTypeAndEncryptedSoftwareByPid()
        {
            var catalogue = new PanelSoftwareCatalogue();
            // Find scans the folder; the lookups below depend on its file names and versions.
            catalogue.Find(SoftwareFolder());

            // Fader.hex: panel type 0x10, no PID, version "2016-03-01".
            var hex = catalogue.GetSoftwareUpdate(0x0999, 0x10);
            Assert.Equal("Fader.hex", Path.GetFileName(hex.Filename));
            // Age gives the panel's version against the catalogue's: 2015-12-24 is before
            // 2016-03-01, so the panel is Older.
            Assert.Equal(PanelSoftwareCatalogue.Age.Older, catalogue.CheckVersion(0x0999, 0x10, "2015-12-24"));

            // Wing.enc: PID 0x0320, version "2017-04-02".
            var enc = catalogue.GetSoftwareUpdate(0x0320, 0xA5);
            Assert.Equal("Wing.enc", Path.GetFileName(enc.Filename));
            Assert.Equal(PanelSoftwareCatalogue.Age.Same, catalogue.CheckVersion(0x0320, 0xA5, "2017-04-02"));
        }

        [Fact]
        public void OnlyTheDateIsComparedAndWhatCannotBeDatedIsUnknown()
        {
            var catalogue = new PanelSoftwareCatalogue();
            catalogue.Find(SoftwareFolder());

            // Fader.hex: panel type 0x10, 2016-03-01.
            Assert.Equal(PanelSoftwareCatalogue.Age.Newer, catalogue.CheckVersion(0x0999, 0x10, "2017-04-02"));
            // A version text longer than 20 characters is compared by its first 11 (the date).
            Assert.Equal(PanelSoftwareCatalogue.Age.Same, catalogue.CheckVersion(0x0999, 0x10, "2016-03-01 build 42 (fader)"));
            // A text that does not parse as a date gives Invalid, not an exception.
            Assert.Equal(PanelSoftwareCatalogue.Age.Invalid, catalogue.CheckVersion(0x0999, 0x10, "not a date"));
        }
    }

    public class HardwareLockTests
    {
        [Fact]
        public void LockedPanelRefusesItsFirstTokenWithoutACodeTable()
        {
            // A panel object with no device behind it; only its polling logic runs.
            var panel = new PresetPanelUsb();
            try
            {
                // The watchdog pulses every panel; a token is due after 24 to 95 polls.
                var error = Record.Exception(() =>
                {
                    // 10,100 pulses are many more than the 95 polls the existing comment gives as
                    // the latest point a token is due, so the exception is expected long before
                    // the loop ends.
                    for (int i = 0; i < 101 * 100; i++)
                        panel.Pulse();
                });

                Assert.IsType<InvalidOperationException>(error);
                // The message is compared as the service spells it.
                Assert.Equal("Code Stream is not available to calculate the encrpytion key", error.Message);
            }
            finally
            {
                panel.Dispose();
            }
        }
    }

    public class PanelTableTests
    {
        /// <summary>
        /// Makes the protected OnDeviceAttached callable, so devices can be attached without real
        /// USB enumeration.
        /// </summary>
        private class Manager : PanelManager
        {
            public void Attach(UsbDevice device)
            {
                OnDeviceAttached(device);
            }
        }

        private class Pipe : IUsbPipe
        {
            public Pipe(int endpoint) { EndpointId = endpoint; }
            public int EndpointId { get; }
            public int BufferSize { get; set; }
            public bool IsInUse() { return false; }
            public bool IsControlPipe() { return false; }
            public bool IsInterruptPipe() { return false; }
#pragma warning disable 67
            public event NewDataHandler NewData;
            public event EventHandler<PipeStatusEventArgs> PipeStatusChanged;
#pragma warning restore 67
            public void StartTransfer() { }
            public void StopTransfer() { }
            public void Write(byte[] data, uint timeout, uint length) { }
            public void Dispose() { }
        }

        /// <summary>
        /// A device with a chosen product id and interface number, which together pick the panel
        /// class.
        /// </summary>
        private class Device : UsbDevice
        {
            public Device(int productId, int interfaceNumber)
            {
                ProductId = (ushort)productId;
                InterfaceNumber = (byte)interfaceNumber;
                Description = "test device";
            }

            public override IEnumerable<IUsbPipe> Pipes
            {
                // Four IN endpoints (high bit set, as USB numbers them) and four OUT endpoints,
                // which are presumably what the panel classes ask for.
                get { return new[] { 0x81, 0x82, 0x83, 0x84, 0x01, 0x02, 0x03, 0x04 }.Select(e => new Pipe(e)); }
            }

            public override void Open() { }
            public override bool Reset() { return true; }
            public override bool Suspend() { return true; }
        }

        [Fact]
        public void EachProductIdAndInterfaceResolvesToThePanelClassDeclaringIt()
        {
            // The boot loaders (0x0210, 0x02C0, 0x02C1) are left out: they wait up to 30 s for
            // version replies that this device never sends.
            var expected = new (int pid, int iface, Type type)[]
            {
                (0x0100, 0, typeof(PresetPanelUsb)), (0x0110, 0, typeof(PlaybackPanelUsb)),
                (0x0120, 0, typeof(ProgramPanelUsb)), (0x0140, 0, typeof(MasterPanelUsb)),
                (0x0130, 0, typeof(Panels.ScreenPanelUsb)), (0x0220, 0, typeof(Panels.ShowSafeScreenPanelUsb)),
                (0x0160, 0, typeof(UsbPanels.ExpertDmxPanel)), (0x0250, 0, typeof(Panels.TouchProgramPanelUsb)),
                (0x0340, 0, typeof(Panels.TigerTouchWingPanelUsb)), (0x0320, 0, typeof(Panels.TitanMobileWingPanelUsb)), (0x02A0, 0, typeof(UsbPanels.SapphireFaderPanel)),
                (0x02D0, 0, typeof(Panels.UpsPanelUsb)), (0x0390, 0, typeof(Panels.UpsDCPanel)),
                (0x02F0, 0, typeof(UsbPanels.SapphireSmptePanel)), (0x02F0, 1, typeof(UsbPanels.SapphireDmxPanel)),
                (0x02E0, 0, typeof(UsbPanels.SecurityKeyPanel)), (0x0300, 0, typeof(UsbPanels.InfinityEdidPanel)),
                (0x0310, 0, typeof(UsbPanels.InfinityDsbPanel)), (0x0330, 0, typeof(Panels.TigerIIProgramPanelUsb)),
                (0x0294, 0, typeof(Panels.QuartzMainPanelUsb)), (0x0294, 2, typeof(Panels.QuartzDmxPanelUsb)),
                (0x0350, 0, typeof(Panels.QuartzAuxiliaryPanelUsb)), (0x0400, 1, typeof(Panels.ArenaAuxiliaryPanelUsb)),
                (0x0410, 0, typeof(Panels.TitanNetSwitchPanel)), (0x0430, 0, typeof(UsbPanels.AiQ3AuxilaryPanel)),
                (0x0430, 1, typeof(UsbPanels.AiQ3SmptePanel)),
            };

            // Manager is stopped in finally because attaching starts panel objects that have to be
            // shut down even when an assertion fails.
            var manager = new Manager();
            try
            {
                foreach (var entry in expected)
                    manager.Attach(new Device(entry.pid, entry.iface));
                // Not in the table: ignored.
                manager.Attach(new Device(0x0290, 0));
                manager.Attach(new Device(0x0100, 1));

                // The comparison is made in attach order, so it also requires Panels.Values to
                // list panels in the order they were added, and the two unknown devices to add
                // nothing.
                var attached = manager.Panels.Values.Select(p => p.GetType()).ToList();
                Assert.Equal(expected.Select(e => e.type), attached);
            }
            finally
            {
                manager.Stop();
            }
        }
    }

    public class PanelTimeTests
    {
        [Fact]
        public void PanelTimesOnTheLastDaysOfAMonthReadBackAsWritten()
        {
            // Only ReadPanelTime is used; the panel is disposed in finally all the same.
            var panel = new Panels.UpsPanelUsb();
            try
            {
                // Year after 2000, month, day, weekday, hour, minute, second, spare.
                Assert.Equal(new DateTime(2024, 1, 31, 13, 14, 15), panel.ReadPanelTime(new BinaryReader(new MemoryStream(new byte[] { 24, 1, 31, 3, 13, 14, 15, 0 }))));
                // 2023 is not a leap year, so 28 is the last day of February; the weekday byte 2
                // is not part of the expected DateTime.
                Assert.Equal(new DateTime(2023, 2, 28), panel.ReadPanelTime(new BinaryReader(new MemoryStream(new byte[] { 23, 2, 28, 2, 0, 0, 0, 0 }))));
            }
            finally
            {
                panel.Dispose();
            }
        }
    }

    public class ScreenBitmapTests
    {
        [Fact]
        public void OneBitDataHasBottomRowFirstWordAlignedRowsAndDarkPixelsSetWhenInverted()
        {
            using (var image = new Bitmap(10, 2))
            {
                using (var g = Graphics.FromImage(image))
                    g.Clear(Color.White);
                // Pure black at the top left and a dark grey (40, 40, 40) at the bottom right:
                // both should count as dark pixels.
                image.SetPixel(0, 0, Color.Black);   // top row, leftmost pixel
                image.SetPixel(9, 1, Color.FromArgb(40, 40, 40));   // bottom row, last pixel

                // With InvertColour, the dark pixels are the ones whose bits are set.
                var bpp = new BppBitmap(image) { InvertColour = true };
                // Each 10-pixel one-bit row needs 2 bytes and BppData(4) pads it to 4, so the two
                // rows take 8 bytes; the bottom row comes first, which is why its pixel appears in
                // the first 4 bytes.
                byte[] data = bpp.BppData(4);

                Assert.Equal(new byte[] { 0x00, 0x40, 0, 0, 0x80, 0x00, 0, 0 }, data);
            }
        }
    }

    /// <summary>
    /// The service's jobs, each through the real service (its program, run by UsbServiceRig),
    /// the client classes over net.tcp and the USB bus stand-in with a wing and a motor fader panel.
    /// </summary>
    public class UsbServiceJobTests
    {
        /// <summary>
        /// These match the id= fields of the two lines below; the panels' packets and the clients'
        /// events carry these ids.
        /// </summary>
        private const int Wing = 0xA5, Fader = 0xB1;

        /// <summary>
        /// One line per panel for the simulated bus: name, product id, panel id, versions, serial,
        /// MAC and configuration. It is internal so PanelPacketTests can start the same pair.
        /// </summary>
        internal const string TwoPanels =
            "wing  pid=0x0320 id=0xA5 version=2.4.1 bootversion=1.3 chip=2 serial=00012345 mac=00-50-C2-11-22-33 config=00000000000000000000000001900F00\n" +
            "fader pid=0x02A0 id=0xB1 version=3.1.0 bootversion=1.2 chip=1 serial=00067890 mac=00-50-C2-11-22-44 config=00000000000000000000000001900F00\n";

        [Fact]
        public void PanelsAttachAreIdentifiedListedAndReportedWhenDetachedOrSilent()
        {
            // Disposing the rig stops the service and its bus; the clients are disconnected first
            // in finally.
            using (var rig = new UsbServiceRig(TwoPanels))
            {
                var hub = new Hub();
                var connected = new Received<PanelInformation>();
                var disconnected = new Received<PanelInformation>();
                var status = new Received<PanelStatus>();
                // As the console does, the handler calls the service back.
                hub.OnPanelConnected += p => { hub.RefreshPanel(new UsbPanelItem(p.PanelId, 0)); connected.Add(p); };
                hub.OnPanelDisconnected += disconnected.Add;
                hub.OnPanelStatus += status.Add;
                hub.Connect();
                try
                {
                    Assert.True(hub.Connected);
                    // Waits until the wing is known before unplugging it, so the unplug produces a
                    // disconnect event and not nothing.
                    rig.WaitFor("Panel connected: TitanMobile Wing");
                    rig.Input("wing unplug");
                    Assert.Equal("TitanMobile Wing", disconnected.WaitFor(p => p.PanelId == Wing).Name);
                    rig.Input("wing plug");
                    // Earlier connect events are also in the list, but the unplug has already been
                    // seen, so this match also holds for the re-plugged wing.
                    var wing = connected.WaitFor(p => p.PanelId == Wing);
                    Assert.Equal("2.4.1", wing.SoftwareVersion);
                    Assert.Equal(0x0320, wing.ProductId);

                    // The serial number and MAC address follow the version.
                    UsbServiceRig.WaitUntil(() => hub.GetPanels().Count(p => p.MACAddress != null) == 2, 20, "two identified panels");
                    var panels = hub.GetPanels().OrderBy(p => p.PanelId).ToList();
                    Assert.Equal(new[] { Wing, Fader }, panels.Select(p => p.PanelId));
                    Assert.Equal(new[] { "2.4.1", "3.1.0" }, panels.Select(p => p.SoftwareVersion));
                    Assert.Equal(new[] { "1.3", "1.2" }, panels.Select(p => p.BootVersion));
                    Assert.Equal(new[] { "00012345", "00067890" }, panels.Select(p => p.SerialNumber));
                    Assert.Equal(new[] { "00-50-C2-11-22-33", "00-50-C2-11-22-44" }, panels.Select(p => p.MACAddress));

                    rig.Input("fader freeze");
                    // Freezing the fader stops its replies, and the service marks it NotResponding
                    // after its poll timeout.
                    var silent = status.WaitFor(s => s.State.HasFlag(PanelState.NotResponding));
                    Assert.Equal("Panel stopped responding...", silent.Message);
                    // panels[1] is the fader because the list is sorted by panel id and 0xA5 comes
                    // before 0xB1.
                    Assert.Equal(panels[1].DeviceId, silent.DeviceId);
                    rig.Input("fader thaw");
                    Assert.Equal(PanelState.Normal, status.WaitFor(s => s.Message == "Panel Responding...").State);

                    hub.Disconnect();
                    // After reconnecting, the client gets the full panel list again from the
                    // service.
                    hub.Connect();
                    Assert.Equal(2, hub.GetPanels().Count);
                }
                finally
                {
                    hub.Disconnect();
                }
            }
        }

        [Fact]
        public void KeysFadersWheelsAndRollersReachThePanelsClient()
        {
            using (var rig = new UsbServiceRig(TwoPanels))
            {
                // The full name is needed because Panels is also the alias for a different
                // namespace in this file.
                var panels = new Weltezo.Branolia.UsbExpert.Panels();
                var keys = new Received<KeyValue>();
                var faders = new Received<FaderValue>();
                var wheels = new Received<WheelValue>();
                var velocities = new Received<WheelVelocityValue>();
                var rollers = new Received<RollerValue>();
                panels.OnKeyPress += keys.AddRange;
                panels.OnFaderMoved += faders.AddRange;
                panels.OnWheelMoved += wheels.AddRange;
                panels.OnWheelVelocity += velocities.AddRange;
                panels.OnRollerMoved += rollers.AddRange;
                panels.Connect();
                try
                {
                    rig.WaitFor("Panel connected: TitanMobile Wing");
                    rig.Input("wing key 10 down");
                    rig.Input("wing key 10 up");
                    rig.Input("wing fader 3 200");
                    rig.Input("wing wheel 2 -5");
                    rig.Input("wing roller 3 7");
                    rig.Input("wing wheel 1 3");
                    rig.Input("wing wheel 1 2");

                    keys.WaitFor(k => k.PanelId == Wing && k.ItemId == 10 && k.Value == 0);
                    // Key 10 gives exactly one press (1) and one release (0), in that order.
                    Assert.Equal(new[] { 1, 0 }, keys.Items.Select(k => k.Value));
                    var fader = faders.WaitFor(f => f.PanelId == Wing);
                    Assert.Equal(3, fader.ItemId);
                    Assert.Equal(200, fader.Value);
                    var wheel = wheels.WaitFor(w => w.PanelId == Wing && w.ItemId == 2);
                    Assert.Equal(-5, wheel.Value);
                    var roller = rollers.WaitFor(r => r.PanelId == Wing);
                    Assert.Equal(3, roller.ItemId);
                    Assert.Equal(7, roller.Value);
                    // Velocity: the steps of wheel 1 over the time between them.
                    var velocity = velocities.WaitFor(v => v.PanelId == Wing && v.ItemId == 1);
                    // Wheel 1 moved 3 and then 2 steps, so velocity times duration must come to
                    // the 5 steps, to three decimal places.
                    Assert.Equal(5, velocity.Velocity * velocity.Duration, 3);
                }
                finally
                {
                    panels.Disconnect();
                }
            }
        }

        [Fact]
        public void LedsAndMotorFadersReachThePanels()
        {
            using (var rig = new UsbServiceRig(TwoPanels))
            {
                var leds = new Leds();
                var panels = new Weltezo.Branolia.UsbExpert.Panels();
                leds.Connect();
                panels.Connect();
                try
                {
                    rig.WaitFor("Panel connected: TitanMobile Wing");
                    // The fader panel shows up in the service's log as 12740.
                    rig.WaitFor("Panel connected: 12740");
                    leds.LedLevel(new List<LedValue> { new LedValue(Wing, 4, 200) });
                    rig.WaitFor("[usbbus] wing: LED levels 4=200");
                    // More levels than one 64-byte packet holds: the last ten come in a second one.
                    leds.LedLevel(Enumerable.Range(1, 40).Select(i => new LedValue(Wing, i, 100)).ToList());
                    // 40 levels go out; the second packet holds 31 to 40, so the first held 1 to
                    // 30.
                    rig.WaitFor("[usbbus] wing: LED levels " + string.Join(" ", Enumerable.Range(31, 10).Select(i => i + "=100")));
                    leds.LedOnOff(new List<LedValue> { new LedValue(Wing, 10, 1) });
                    Assert.Contains(" 10=on", rig.WaitFor("[usbbus] wing: LEDs "));
                    leds.LedColour(new List<LedColour> { new LedColour(Wing, 5, 255, 10, 20, 30) });
                    // The red, green and blue values 10, 20 and 30 are 0A, 14 and 1E in hex; the
                    // 255 before them is not part of the printed colour.
                    rig.WaitFor("[usbbus] wing: LED colours 5=#0A141E");
                    // A motor fader move with a speed; the bus prints the position and the speed
                    // it received.
                    panels.MoveFader(new List<FaderValue> { new FaderValue(Fader, 2, 128) { Speed = 300 } });
                    rig.WaitFor("[usbbus] fader: faders moved 2=128 (speed 300)");
                }
                finally
                {
                    leds.Disconnect();
                    panels.Disconnect();
                }
            }
        }

        [Fact]
        public void HubRefreshesResetsSuspendsAndSwitchesBootMode()
        {
            using (var rig = new UsbServiceRig(TwoPanels))
            {
                var hub = new Hub();
                var panels = new Weltezo.Branolia.UsbExpert.Panels();
                var connected = new Received<PanelInformation>();
                var status = new Received<PanelStatus>();
                var keys = new Received<KeyValue>();
                hub.OnPanelConnected += connected.Add;
                hub.OnPanelStatus += status.Add;
                panels.OnKeyPress += keys.AddRange;
                hub.Connect();
                panels.Connect();
                try
                {
                    rig.WaitFor("Panel connected: TitanMobile Wing");
                    rig.WaitFor("Panel connected: 12740");
                    // Reset, suspend and the boot mode calls take a device id, so the panel id is
                    // turned into one at each call: it can change when the panel reconnects.
                    Func<int, int> device = id => hub.GetPanel(id).DeviceId;

                    // Refresh: the panel sends the state of its controls again.
                    rig.Input("wing key 9 down");
                    // Key 9 is held down, so the panel has a state to send again.
                    keys.WaitFor(k => k.ItemId == 9);
                    hub.RefreshPanel(new UsbPanelItem(Wing));
                    rig.WaitFor("[usbbus] wing: asked to resend its controls");
                    // from: 1 skips the key event already seen, so only the resent one can match.
                    keys.WaitFor(k => k.ItemId == 9, from: 1);

                    // The wing was already asked for its version at connect time; the mark makes
                    // only lines after the reset count.
                    int mark = rig.LineCount;
                    hub.ResetPanel(device(Wing));
                    rig.WaitFor("[usbbus] wing: reset by the host", mark);
                    status.WaitFor(s => s.Message == "Usb Device Successfully Reset");
                    rig.WaitFor("[usbbus] wing: asked for its version", mark);

                    hub.SuspendPanel(device(Fader));
                    rig.WaitFor("[usbbus] fader: suspended by the host");
                    status.WaitFor(s => s.Message == "Usb Device Entering Power Suspend");

                    int connects = connected.Items.Count;
                    // The reset wing reconnects on its own, so it has to be listed again before
                    // its device id can be looked up.
                    UsbServiceRig.WaitUntil(() => hub.GetPanel(Wing) != null, 20, "the wing back");
                    hub.EnterBootMode(device(Wing));
                    // Only connect events after the count qualify, and of those only the one with
                    // the boot mode flag set, not the normal reconnect.
                    var boot = connected.WaitFor(p => p.PanelId == Wing && (p.Status & PanelStatus.InBootMode) != 0, from: connects);
                    Assert.Equal("Boot Panel", boot.Name);
                    // Trim because in boot mode the version comes back padded.
                    Assert.Equal("2.4.1", boot.SoftwareVersion.Trim());
                    connects = connected.Items.Count;
                    // Leaving boot mode uses the boot panel's own device id; the wing then comes
                    // back under its normal name.
                    hub.ExitBootMode(boot.DeviceId);
                    rig.WaitFor("[usbbus] wing: boot loader reset: starts in normal mode");
                    Assert.Equal("TitanMobile Wing", connected.WaitFor(p => p.PanelId == Wing, from: connects).Name);
                }
                finally
                {
                    hub.Disconnect();
                    panels.Disconnect();
                }
            }
        }

        /// <summary>
        /// Collects what the log reader gives back, one list per record type that the tests check.
        /// </summary>
        private class LogRecords
        {
            public readonly List<string> Messages = new List<string>();
            public readonly List<KeyValue> Keys = new List<KeyValue>();
            public readonly List<PanelInformation> Found = new List<PanelInformation>();
            public readonly List<PanelInformation> Lost = new List<PanelInformation>();
        }

        private static LogRecords ReadLog(string folder)
        {
            var records = new LogRecords();
            var reader = new BinaryLogReader();
            reader.StatusMessageRead += s => records.Messages.Add(s.Message);
            reader.KeyPressRead += records.Keys.AddRange;
            reader.PanelConnected += records.Found.Add;
            reader.PanelDisconnected += records.Lost.Add;
            // The folder must hold exactly one Log_*.dlg, or Single throws.
            reader.Open(Directory.GetFiles(folder, "Log_*.dlg").Single());
            // ReadItem raises the events above for each record and returns false at the end, so
            // the empty loop reads the whole file.
            while (reader.ReadItem())
            {
            }
            reader.Close();
            return records;
        }

        /// <summary>
        /// Writes log files directly through BinaryLogFile, so the reader can be tested without a
        /// running service.
        /// </summary>
        private class MessageLog : BinaryLogFile
        {
            public void Write(string folder, params string[] messages)
            {
                Open(folder);
                foreach (string message in messages)
                    AddItem((byte)LogItemTypes.StatusMessage, message);
                Close();
            }

            /// <summary>A message record whose count leaves out the message's last byte, as the log counted it before it held the length prefix.</summary>
            public void WriteOneShort(string folder, string message, string next)
            {
                Open(folder);
                byte[] bytes = Encoding.UTF8.GetBytes(message);
                // For "hello": a one-byte length prefix of 5 and then "hell", so the record holds
                // one byte too few; being a single byte, the prefix suits messages shorter than
                // 256 bytes.
                AddItem((byte)LogItemTypes.StatusMessage, new[] { (byte)bytes.Length }.Concat(bytes.Take(bytes.Length - 1)).ToArray());
                // The missing "o" goes into the file outside any record, between this record and
                // the next.
                LogFile.Write(bytes.Last());
                AddItem((byte)LogItemTypes.StatusMessage, next);
                Close();
            }
        }

        [Fact]
        public void TheReaderReadsBackLongAndNonAsciiMessagesAndWhatFollowsThem()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                // 200 characters is longer than a short message. In UTF-8, "Fader ½ níveau" has 14
                // characters but 16 bytes, since ½ and í take two bytes each, so the reader must
                // count bytes, not characters. "next" shows the following record still lines up.
                var messages = new[] { new string('x', 200), "Fader ½ níveau", "next" };
                new MessageLog().Write(folder, messages);
                Assert.Equal(messages, ReadLog(folder).Messages);

                // The reader repairs a short record by stepping over the byte left behind.
                Directory.Delete(folder, true);
                new MessageLog().WriteOneShort(folder, "hello", "next");
                // Only the last message is checked, because the short record reads back as
                // whatever the reader makes of it; what matters is that the record after it is
                // intact.
                Assert.Equal("next", ReadLog(folder).Messages.Last());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AnImageDrawnOnAShowSafeLayerIsWrittenToThatLayer()
        {
            // A ShowSafe panel with a 256x65 one-bit screen, id 0x71.
            using (var rig = new UsbServiceRig("showsafe pid=0x0220 id=0x71 version=5.0.3 screen=256x65x1 reverse=yes\n"))
            using (var black = new Bitmap(256, 65))
            {
                var screens = new Weltezo.Branolia.UsbExpert.Screens();
                screens.Connect();
                try
                {
                    rig.WaitFor("Panel connected: ");
                    using (Graphics graphics = Graphics.FromImage(black))
                        graphics.Clear(Color.Black);
                    int mark = rig.LineCount;
                    // The image goes to layer 2 of panel 0x71; the mark makes sure the line found
                    // is from this write.
                    screens.DrawScreen(new ScreenImage(0x71, 2, new AcwBitmap(black)));
                    rig.WaitFor("showsafe: screen layer 2 being written", mark);
                    // The check covers a 256x64 area and needs more than 256 * 60 = 15,360 of its
                    // 16,384 pixels dark, which leaves room for a few rows that come out lighter.
                    Assert.True(Ui.Dark(rig.Screen("showsafe", 2), new Rectangle(0, 0, 256, 64)) > 256 * 60);
                }
                finally
                {
                    screens.Disconnect();
                }
            }
        }

        [Fact]
        public void TheServiceLogsKeysAndPanelsAndTheReaderReadsThemBack()
        {
            using (var rig = new UsbServiceRig(TwoPanels))
            {
                rig.WaitFor("Panel connected: 12740");
                rig.Input("wing key 12 down");
                rig.Input("fader unplug");
                // The log is read while the service runs, polling until the unplug has been
                // written; then Stop makes the service close the log with its last message.
                UsbServiceRig.WaitUntil(() => ReadLog(rig.LogFolder).Lost.Count > 0, 20, "the lost panel in the log");
                rig.Stop();

                var records = ReadLog(rig.LogFolder);
                Assert.Equal("Start Logging...", records.Messages.First());
                Assert.Equal("Stop Logging.", records.Messages.Last());
                // The panels attached at start are logged as connected.
                Assert.Equal(new[] { Wing, Fader }, records.Found.Select(p => p.PanelId).OrderBy(id => id));
                var key = records.Keys.Single();
                // Only a key down was sent, so there is one key record, with value 1.
                Assert.Equal(new[] { Wing, 12, 1 }, new[] { key.PanelId, key.ItemId, key.Value });
                var lost = records.Lost.Single();
                // The lost panel is the fader, named 12740, with its serial from TwoPanels.
                Assert.Equal(new[] { "12740", "00067890" }, new[] { lost.Name, lost.SerialNumber });
            }
        }

        /// <summary>A client of a service on another host (the Branolia clients reach localhost only).</summary>
        private class RemoteHub : Hub
        {
            public RemoteHub(string host)
            {
                // Sets the protected endpoint to port 818 on the given host before Initialise
                // builds the channel over it.
                endpoint = new System.ServiceModel.EndpointAddress("net.tcp://" + host + ":818/" + Constants.ContractHubEndpointSuffix);
                // The binding has no security, matching how the remote service is reached in the
                // test below.
                Initialise(new System.ServiceModel.NetTcpBinding(System.ServiceModel.SecurityMode.None));
            }
        }

        private class RemotePanels : Weltezo.Branolia.UsbExpert.Panels
        {
            public RemotePanels(string host)
            {
                endpoint = new System.ServiceModel.EndpointAddress("net.tcp://" + host + ":818/" + Constants.ContractPanelEndpointSuffix);
                Initialise(new System.ServiceModel.NetTcpBinding(System.ServiceModel.SecurityMode.None));
            }
        }

        private static void Run(string command)
        {
            // The command runs through sh -c inside double quotes, so it must use only single
            // quotes itself; a nonzero exit fails the test and shows the command.
            using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, command);
            }
        }

        [Fact]
        public void RemoteRelayShowsThePanelsOfOneServiceOnAnotherAndSendsTheirLedsBack()
        {
            // Two hosts: the test's network namespace (service "desk", no panels) and one of the
            // panel service's own ("panels", the wing), joined by a veth pair.
            using (var panelsHost = new UsbServiceRig(TwoPanels.Split('\n')[0], ownNetwork: true))
            using (var desk = new UsbServiceRig(""))
            {
                Run("ip link del relay0 2>/dev/null; ip link add relay0 type veth peer name relay1 netns " + panelsHost.ProcessId +
                    " && ip addr add 10.81.0.1/24 dev relay0 && ip link set relay0 up");
                var deskHub = new Hub();
                var deskPanels = new Weltezo.Branolia.UsbExpert.Panels();
                var deskLeds = new Leds();
                var remoteHub = new RemoteHub("10.81.0.2");
                var remotePanels = new RemotePanels("10.81.0.2");
                try
                {
                    Run("nsenter -t " + panelsHost.ProcessId + " -n sh -c 'ip addr add 10.81.0.2/24 dev relay1 && ip link set relay1 up'");
                    var virtualPanels = new Received<PanelInformation>();
                    var keys = new Received<KeyValue>();
                    var faders = new Received<FaderValue>();
                    deskHub.OnPanelConnected += virtualPanels.Add;
                    deskPanels.OnKeyPress += keys.AddRange;
                    deskPanels.OnFaderMoved += faders.AddRange;
                    deskHub.Connect();
                    deskPanels.Connect();
                    deskLeds.Connect();
                    // Retries Connect until the service in the other namespace answers, for up to
                    // 20 s.
                    UsbServiceRig.WaitUntil(() => { remoteHub.Connect(); return remoteHub.Connected; }, 20, "the panels host");
                    panelsHost.WaitFor("Panel connected: TitanMobile Wing");

                    remoteHub.ConnectRemoteProxy("10.81.0.1");
                    Assert.Equal("TitanMobile Wing", virtualPanels.WaitFor(p => p.PanelId == Wing).Name);
                    // The desk has no panels of its own, so the wing must be its only one.
                    Assert.Equal(Wing, deskHub.GetPanels().Single().PanelId);

                    panelsHost.Input("wing key 7 down");
                    panelsHost.Input("wing fader 2 99");
                    keys.WaitFor(k => k.PanelId == Wing && k.ItemId == 7 && k.Value == 1);
                    faders.WaitFor(f => f.PanelId == Wing && f.ItemId == 2 && f.Value == 99);

                    // An LED level set on the desk travels back through the relay to the real wing
                    // on the panels host.
                    deskLeds.LedLevel(new List<LedValue> { new LedValue(Wing, 6, 150) });
                    panelsHost.WaitFor("[usbbus] wing: LED levels 6=150");

                    // Ended: the panels host's keys stay there.
                    remoteHub.DisconnectRemoteProxy();
                    var hostKeys = new Received<KeyValue>();
                    remotePanels.OnKeyPress += hostKeys.AddRange;
                    remotePanels.Connect();
                    panelsHost.Input("wing key 8 down");
                    hostKeys.WaitFor(k => k.ItemId == 8);
                    // After the relay ends, key 8 reaches the panels host's own client; the desk
                    // must not see it within one second, so WaitFor has to time out.
                    Assert.Throws<TimeoutException>(() => keys.WaitFor(k => k.ItemId == 8, seconds: 1));
                }
                finally
                {
                    remotePanels.Disconnect();
                    remoteHub.Disconnect();
                    deskHub.Disconnect();
                    deskPanels.Disconnect();
                    deskLeds.Disconnect();
                    // Deleting one end of a veth pair removes both ends; || true keeps the cleanup
                    // from failing when the link is already gone.
                    Run("ip link del relay0 2>/dev/null || true");
                }
            }
        }
    }

    /// <summary>
    /// How the service reads what a panel sends: packets in 64-byte slots, the resend flag, an
    /// unknown command, a reset report, and a panel that reports an id another panel holds.
    /// </summary>
    public class PanelPacketTests : IClassFixture<PanelPacketTests.Service>
    {
        /// <summary>
        /// Matches the wing's id in TwoPanels.
        /// </summary>
        private const int Wing = 0xA5;

        /// <summary>
        /// One service and its clients shared by every test in the class, so tests count or mark
        /// events from their own starting point rather than from zero.
        /// </summary>
        public class Service : IDisposable
        {
            public readonly UsbServiceRig Rig = new UsbServiceRig(UsbServiceJobTests.TwoPanels);
            public readonly Hub Hub = new Hub();
            public readonly Weltezo.Branolia.UsbExpert.Panels Panels = new Weltezo.Branolia.UsbExpert.Panels();
            public readonly Received<PanelInformation> Connected = new Received<PanelInformation>();
            public readonly Received<PanelStatus> Status = new Received<PanelStatus>();
            public readonly Received<KeyValue> Keys = new Received<KeyValue>();

            public Service()
            {
                Hub.OnPanelConnected += Connected.Add;
                Hub.OnPanelStatus += Status.Add;
                Panels.OnKeyPress += Keys.AddRange;
                Hub.Connect();
                Panels.Connect();
                // Both panels must be connected before any test sends packets in their name.
                Rig.WaitFor("Panel connected: TitanMobile Wing");
                Rig.WaitFor("Panel connected: 12740");
            }

            public void Dispose()
            {
                Hub.Disconnect();
                Panels.Disconnect();
                Rig.Dispose();
            }
        }

        private readonly Service service;

        public PanelPacketTests(Service service)
        {
            this.service = service;
        }

        /// <summary>
        /// Turns bytes into the space-separated two-digit upper-case hex that the bus's raw command
        /// reads.
        /// </summary>
        private static string Hex(params byte[] bytes)
        {
            return string.Join(" ", bytes.Select(b => b.ToString("X2")));
        }

        [Fact]
        public void SlotsResendFlagUnknownCommandsAndResetReports()
        {
            // One transfer, two packets: key 1 down, then (resend flag set) keys 1 and 2 down.
            var first = new byte[64];
            // The first packet is padded to a full 64-byte slot, so the second packet, added after
            // it in the same transfer, starts at the next slot.
            new byte[] { Wing, 0x30, 0, 2, 0x61, 0x01 }.CopyTo(first, 0);
            service.Rig.Input("wing raw " + Hex(first) + " " + Hex(Wing, 0x30 | 0x80, 0, 2, 0x61, 0x03));
            service.Keys.WaitFor(k => k.ItemId == 2);
            // Key 1 shows up once even though the resent packet holds it down again, and key 2 is
            // new, so the downs come as 1 and then 2.
            Assert.Equal(new[] { 1, 2 }, service.Keys.Items.Where(k => k.Value == 1).Select(k => k.ItemId));

            service.Rig.Input("wing raw " + Hex(Wing, 0x7E, 0, 0));
            // An unknown command is not dropped silently; the service reports it as an error
            // status with its hex code.
            Assert.Equal(PanelState.Error, service.Status.WaitFor(s => s.Message == "7E Received Unexpectedly").State);

            // A reset report (brown-out) is reported and the panel is asked who it is again.
            int mark = service.Rig.LineCount;
            service.Rig.Input("wing raw " + Hex(Wing, 0x57, 0, 1, 2));
            var reset = service.Status.WaitFor(s => s.State == PanelState.Reset);
            Assert.Equal("Reset - BrownOut - ", reset.Message);
            service.Rig.WaitFor("[usbbus] wing: asked for its version", mark);
        }

        [Fact]
        public void APanelReportingAnIdInUseIsMarkedAndTheFirstPanelKeepsTheId()
        {
            // The fader answers a poll with the wing's id in the packet header.
            int connects = service.Connected.Items.Count;
            service.Rig.Input("fader raw " + Hex(Wing, 0x58, 0, 1, 0));
            var clash = service.Connected.WaitFor(p => p.PanelId == Wing, from: connects);
            // The clashing panel is announced with the wing's id but the fader's name, 12740.
            Assert.Equal("12740", clash.Name);
            // Masking with IdError checks that the flag is set, whatever other status bits come
            // with it.
            Assert.Equal((int)PanelState.IdError, clash.Status & (int)PanelState.IdError);
            // The first holder keeps the id, so looking up the wing's id still returns the wing.
            Assert.Equal("TitanMobile Wing", service.Hub.GetPanel(Wing).Name);
        }
    }

    /// <summary>
    /// A publisher sends each event to every subscriber: one whose connection is gone is dropped,
    /// one that timed out is kept, and neither stops the others.
    /// </summary>
    public class PublisherTests
    {
        /// <summary>
        /// Makes the protected Publish callable for one event type.
        /// </summary>
        private class Publisher : Weltezo.UsbExpert.Publishers.AcwPublisher<Weltezo.Branolia.UsbExpert.Contracts.IPanelsEvents>
        {
            public void KeyPress(List<KeyValue> values)
            {
                Publish(subscriber => subscriber.KeyPress(values));
            }
        }

        /// <summary>
        /// Counts its calls and, when given an exception, throws it after each call, as a failed
        /// client channel would.
        /// </summary>
        private class Subscriber : Weltezo.Branolia.UsbExpert.Contracts.IPanelsEvents
        {
            private readonly Exception failure;
            public int Calls;

            public Subscriber(Exception failure = null) { this.failure = failure; }

            public void KeyPress(List<KeyValue> values)
            {
                Calls++;
                if (failure != null)
                    throw failure;
            }

            public void FaderMoved(List<FaderValue> values) { }
            public void WheelMoved(List<WheelValue> values) { }
            public void WheelVelocity(List<WheelVelocityValue> values) { }
            public void RollerMoved(List<RollerValue> values) { }
            public void MovingFader(List<FaderValue> faderLevels) { }
        }

        [Fact]
        public void DeadSubscribersAreDroppedSlowOnesKeptAndTheRestStillServed()
        {
            var publisher = new Publisher();
            // A faulted channel and a disposed one should each be removed after their first
            // failure; a timeout should not.
            var dead = new Subscriber(new System.ServiceModel.CommunicationObjectFaultedException());
            var closed = new Subscriber(new ObjectDisposedException("channel"));
            var slow = new Subscriber(new TimeoutException());
            var live = new Subscriber();
            foreach (var subscriber in new[] { dead, closed, slow, live })
                publisher.AddSubscriber(subscriber);

            publisher.KeyPress(new List<KeyValue> { new KeyValue(Wing, 1, 1) });
            publisher.KeyPress(new List<KeyValue> { new KeyValue(Wing, 1, 0) });

            // The dead and closed subscribers were called only on the first event (1 each), the
            // slow one on both (2), and the live one on both despite the failures before it.
            Assert.Equal(new[] { 1, 1, 2, 2 }, new[] { dead.Calls, closed.Calls, slow.Calls, live.Calls });
        }

        private const int Wing = 0xA5;
    }
}
