using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Weltezo.Branolia.UsbExpert;
using Weltezo.Branolia.UsbExpert.Dmx;
using Weltezo.Branolia.UsbExpert.Midi;
using Weltezo.UsbExpert;
using Weltezo.UsbExpert.Dmx;
using Weltezo.WinUSB.Framework;
using Xunit;
using Panels = Weltezo.UsbExpert.Panels;
using UsbPanels = Weltezo.UsbExpert.UsbPanels;

namespace Weltezo.Tests.UsbService
{
    public class DmxMergeTests
    {
        private static readonly Guid console = Guid.NewGuid();
        private static readonly Guid desk = Guid.NewGuid();

        [Fact]
        public void HtpTakesTheHighestLevelOfEachChannelAndMarksItForSending()
        {
            var muxer = new DmxMuxer { MergeType = DmxMergeMethod.HtpAscending };
            muxer.MergeDmx(console, 0, 0, new byte[] { 10, 200 });
            muxer.Output.ResetChanges();

            muxer.MergeDmx(desk, 0, 0, new byte[] { 100, 50 });

            Assert.Equal(new byte[] { 100, 200 }, muxer.Output.DmxData.Take(2));
            // The panel is sent only the changed range of the output.
            Assert.Equal(new[] { 0 }, muxer.Output.ChangedAddresses);
        }

        [Fact]
        public void LtpKeepsTheLatestChangeOfEachChannel()
        {
            var muxer = new DmxMuxer { MergeType = DmxMergeMethod.Ltp };
            muxer.MergeDmx(console, 0, 0, new byte[] { 10, 20 });
            muxer.MergeDmx(desk, 0, 1, new byte[] { 99 });
            // The same levels again change nothing, so the desk's channel stays.
            muxer.MergeDmx(console, 0, 0, new byte[] { 10, 20 });

            Assert.Equal(new byte[] { 10, 99 }, muxer.Output.DmxData.Take(2));
        }

        [Fact]
        public void HighestPriorityStreamOwnsTheWholeUniverse()
        {
            var muxer = new DmxMuxer();
            muxer.MergeDmx(desk, 5, 0, new byte[] { 200 });
            muxer.MergeDmx(console, 1, 0, new byte[] { 30, 40 });

            Assert.Equal(new byte[] { 200, 0 }, muxer.Output.DmxData.Take(2));
        }
    }

    public class MidiTimecodeTests
    {
        private static MidiTime Time(int hours, int minutes, int seconds, int frames)
        {
            return new MidiTime { Hours = hours, Minutes = minutes, Seconds = seconds, Frames = frames };
        }

        [Fact]
        public void ReaderAssemblesTheTimeTheGeneratorSendsInQuarterFrames()
        {
            var frames = new List<byte>();
            using (var sent = new System.Threading.SemaphoreSlim(0))
            using (var generator = new MidiTimecodeGenerator())
            {
                generator.NewMidiFrame += b => { lock (frames) { frames.Add(b); } sent.Release(); };
                generator.CurrentTime = Time(1, 2, 3, 4);
                generator.Start();
                for (int i = 0; i < 9; i++)
                    Assert.True(sent.Wait(2000));
                generator.Stop();
            }

            var reader = new MidiTimecodeReader();
            byte[] quarterFrames;
            lock (frames) { quarterFrames = frames.Take(9).ToArray(); }
            // Pieces 0..7, then the next run's first piece completes the time.
            Assert.Equal(Enumerable.Range(0, 8).Concat(new[] { 0 }), quarterFrames.Select(b => b >> 4));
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

            foreach (byte b in pieces.Reverse().Concat(new[] { pieces[7] }))
                reader.ReadQuarterFrame(b);

            Assert.True(reader.Reverse);
            Assert.Equal("01:02:03:04", reader.CurrentTime.ToString());
        }
    }

    public class PanelSoftwareCatalogueTests
    {
        private static string SoftwareFolder([System.Runtime.CompilerServices.CallerFilePath] string here = "")
        {
            return Path.Combine(Path.GetDirectoryName(here), "data", "Panel Software");
        }

        [Fact]
        public void FindsHexSoftwareByPanelTypeAndEncryptedSoftwareByPid()
        {
            var catalogue = new PanelSoftwareCatalogue();
            catalogue.Find(SoftwareFolder());

            // Fader.hex: panel type 0x10, no PID, version "2016-03-01".
            var hex = catalogue.GetSoftwareUpdate(0x0999, 0x10);
            Assert.Equal("Fader.hex", Path.GetFileName(hex.Filename));
            Assert.Equal(PanelSoftwareCatalogue.Age.Older, catalogue.CheckVersion(0x0999, 0x10, "2015-12-24"));

            // Wing.enc: PID 0x0320, version "2017-04-02".
            var enc = catalogue.GetSoftwareUpdate(0x0320, 0xA5);
            Assert.Equal("Wing.enc", Path.GetFileName(enc.Filename));
            Assert.Equal(PanelSoftwareCatalogue.Age.Same, catalogue.CheckVersion(0x0320, 0xA5, "2017-04-02"));
        }
    }

    public class BinaryLogTests
    {
        [Fact]
        public void ReaderReadsBackTheRecordsTheLogWrites()
        {
            string folder = Path.Combine(Path.GetTempPath(), "UsbServiceLog" + Guid.NewGuid().ToString("N"));
            try
            {
                // No service runs here: the log's clients stay disconnected, the log still writes.
                DateTime started = DateTime.UtcNow.AddSeconds(-1);
                var log = new BinaryLog();
                log.Start(folder);
                log.Stop();

                string file = Directory.GetFiles(folder, "*.dlg").Single();
                Assert.Matches(@"Log_\d{6}\.dlg$", file);

                var messages = new List<string>();
                var reader = new BinaryLogReader();
                reader.StatusMessageRead += status => messages.Add(status.Message);
                reader.Open(file);
                while (reader.ReadItem())
                {
                    Assert.InRange(reader.CurrentLogTime, started, DateTime.UtcNow);
                }
                reader.Close();

                Assert.Equal(new[] { "Start Logging...", "Stop Logging." }, messages);
            }
            finally
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }
    }

    public class HardwareLockTests
    {
        [Fact]
        public void LockedPanelRefusesItsFirstTokenWithoutACodeTable()
        {
            var panel = new PresetPanelUsb();
            try
            {
                // The watchdog pulses every panel; a token is due after 24 to 95 polls.
                var error = Record.Exception(() =>
                {
                    for (int i = 0; i < 101 * 100; i++)
                        panel.Pulse();
                });

                Assert.IsType<InvalidOperationException>(error);
                Assert.Equal("Code Stream is not available to calculate the encrpytion key", error.Message);
            }
            finally
            {
                panel.Dispose();
            }
        }

        [Fact]
        public void PanelWithoutLockSendsNoToken()
        {
            var panel = new UsbPanels.SecurityKeyPanel();
            try
            {
                Assert.Null(panel.HardwareLock);
                for (int i = 0; i < 101 * 100; i++)
                    panel.Pulse();
            }
            finally
            {
                panel.Dispose();
            }
        }
    }

    public class PanelTableTests
    {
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

            var manager = new Manager();
            try
            {
                foreach (var entry in expected)
                    manager.Attach(new Device(entry.pid, entry.iface));
                // Not in the table: ignored.
                manager.Attach(new Device(0x0290, 0));
                manager.Attach(new Device(0x0100, 1));

                var attached = manager.Panels.Values.Select(p => p.GetType()).ToList();
                Assert.Equal(expected.Select(e => e.type), attached);
            }
            finally
            {
                manager.Stop();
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
                image.SetPixel(0, 0, Color.Black);   // top row, leftmost pixel
                image.SetPixel(9, 1, Color.FromArgb(40, 40, 40));   // bottom row, last pixel

                var bpp = new BppBitmap(image) { InvertColour = true };
                byte[] data = bpp.BppData(4);

                Assert.Equal(new byte[] { 0x00, 0x40, 0, 0, 0x80, 0x00, 0, 0 }, data);
            }
        }
    }
}
