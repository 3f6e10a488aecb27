/*
 * Runs the plug-in's main window inside the test process against map files written to a temporary
 * folder. A console-type AvoTalk device in a second AppDomain acts as its peer. Maps writes a V2
 * or V3 layout, and Plugin points the plug-in's settings and working directory at it before
 * creating MainForm. Console creates a ConsoleDevice in its own domain and decodes the reply
 * payloads. ConsoleDevice queues the reply kinds it registers, so each Ask pairs a request with
 * the next reply of the expected kind. Status changes are polled through Wait and Until under a 20
 * s limit.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using Weltezo.AvoTalk;
using Weltezo.HippoPlugin;
using Weltezo.Tests.Common;
using Xunit;
using AT = Weltezo.AvoTalk.AvoTalkLib.AvoTalk;

namespace Weltezo.Tests.HippoPlugin
{
    // The plug-in's jobs, each from MainForm (what the plug-in's Program runs) on map files written
    // here, with a console-type AvoTalk device on the same (namespaced loopback) network.
    public class HippoPluginTests
    {
        [Fact]
        public void StartsAndBuildsFixturesFromV2Maps()
        {
            // V2 maps write only the stage and media-map files; the V3 paths stay at "-".
            using (Plugin plugin = new Plugin(Maps.V2()))
            {
                // Full mode with 255 channels: a master layer and four media layers
                Assert.True(plugin.Until(() => plugin.Status("ArkaosStatusLabel") == "Hippo V2 Connected: 5 layers detected."), plugin.Status("ArkaosStatusLabel"));
                Assert.Equal("Connecting to AvoTalk Network...", plugin.Status("AvoTalkStatusLabel"));
            }
        }

        [Fact]
        public void ConsoleFindsPluginAndGetsAnswers()
        {
            using (Plugin plugin = new Plugin(Maps.V3()))
            using (Console console = new Console())
            {
                // Wait retries FindHippotizer for up to 20 s, until the plug-in shows up among the
                // console's linked devices.
                string hippo = plugin.Wait(console.Device.FindHippotizer);
                Assert.NotNull(hippo);

                // Asked on the multicast group: a request with an empty payload
                byte[] count = console.Device.Ask(DeviceId.Multicast.ToString(), AT.RequestFixtureCount, new byte[0], AT.FixtureCount);
                // Three matches the vars marked mapped='true' inside the outputs (Master, Layer 1
                // and Pan). Layer 2 is left out until the change test maps it.
                Assert.Equal(new byte[] { 3, 0 }, count);
                Assert.Equal(new ushort[] { 0, 1, 2 }, Console.FixtureIds(console.Device.Ask(hippo, AT.RequestFixtureIds, new byte[0], AT.FixtureIds)));

                // Fixture 1 is Layer 1, with the length 30 from the map. The last field reads 0
                // here and becomes 101 after the SetDmxAddress below.
                BinaryReader info = Console.Reader(console.Device.Ask(hippo, AT.RequestFixtureInfo, Console.U16(1), AT.FixtureInfo));
                Assert.Equal("1 Layer 1 30 0 0", string.Join(" ", info.ReadUInt16(), Console.Text(info), info.ReadUInt16(), info.ReadUInt16(), info.ReadUInt16()));

                BinaryReader personality = Console.Reader(console.Device.Ask(hippo, AT.RequestPersonality, Console.U16(1), AT.Personality));
                Assert.Equal(1, personality.ReadUInt16());
                Assert.Equal(1, personality.ReadUInt16());
                string xml = Console.Text(personality);
                Assert.Contains("<Function ID=\"1\" Name=\"Bank 1\" Display=\"'Bank 1'\" Dmx=\"0~0\" Update=\"Clip\" Swatch=\"1\" />", xml);
                // Media index 255 is clip 255 of the first bank, 256 clip 0 of the second
                Assert.Contains("<Condition Name=\"1\" ID=\"1,2,3\" If=\"'Bank'==1\" />", xml);
                Assert.Contains("Name=\"Last\" Display=\"'Last'\" Dmx=\"255~255\" Swatch=\"1-256\"", xml);
                Assert.Contains("Name=\"Ocean\" Display=\"'Ocean'\" Dmx=\"0~0\" Swatch=\"2-1\"", xml);

                // The request payload is the swatch name as an AvoTalk string. The reply echoes
                // the name, then a 16-bit value, then the image bytes after their 32-bit length;
                // for 1-2 the image is m1's thumbnail.
                BinaryReader swatch = Console.Reader(console.Device.Ask(hippo, AT.RequestSwatch, new SAvoTString("1-2".ToCharArray()).ToByteArray(), AT.Swatch));
                Assert.Equal("1-2", Console.Text(swatch));
                Assert.Equal(1, swatch.ReadUInt16());
                Assert.Equal(Maps.Thumb("m1"), swatch.ReadBytes((int)swatch.ReadUInt32()));

                // U16(1, 101) names fixture 1 and address 101. Send waits for no reply, so the new
                // address is polled through fresh FixtureInfo requests until it reads 101.
                console.Device.Send(hippo, AT.SetDmxAddress, Console.U16(1, 101));
                Assert.True(plugin.Until(() =>
                {
                    BinaryReader after = Console.Reader(console.Device.Ask(hippo, AT.RequestFixtureInfo, Console.U16(1), AT.FixtureInfo));
                    // Skips the 16-bit id, the name as a 32-bit length plus one byte a character
                    // (4 + 7 for "Layer 1"), and the two 16-bit fields after it. That lands on the
                    // field SetDmxAddress changes.
                    after.ReadBytes(2 + 4 + "Layer 1".Length + 4);
                    return after.ReadUInt16() == 101;
                }));
            }
        }

        [Fact]
        public void V3MapChangeRebuildsFixturesAndSendsIds()
        {
            // The Maps instance is kept so the test can rewrite its DmxMap file while the plug-in
            // runs.
            Maps maps = Maps.V3();
            using (Plugin plugin = new Plugin(maps))
            using (Console console = new Console())
            {
                // The console must be linked before the change, because the new ids are never
                // asked for: Next only waits for them to arrive.
                Assert.NotNull(plugin.Wait(console.Device.FindHippotizer));
                Assert.Equal("Hippo V3 Connected: 3 layers detected.", plugin.Status("ArkaosStatusLabel"));

                // The media server maps another layer, writing the file in place
                File.WriteAllText(maps.DmxMap, File.ReadAllText(maps.DmxMap).Replace("mapped=\"false\"", "mapped=\"true\""));

                // One save raises several Changed events; one rebuild runs at a time, so the ids go out in order
                Assert.Equal(new ushort[] { 0, 1, 2, 3 }, plugin.Wait(() => Console.FixtureIds(console.Device.Next(AT.FixtureIds, 4))));
                Assert.True(plugin.Until(() => plugin.Status("ArkaosStatusLabel") == "Hippo V3 Connected: 4 layers detected."), plugin.Status("ArkaosStatusLabel"));
            }
        }

        [Fact]
        public void ConsoleConnectAndDisconnectShowInStatus()
        {
            using (Plugin plugin = new Plugin(Maps.V2()))
            {
                // The inner using closes the console while the plug-in keeps running, so the label
                // can be watched going back to no connections.
                using (Console console = new Console())
                {
                    Assert.NotNull(plugin.Wait(console.Device.FindHippotizer));
                    // The label shows the "Test Console" text that ConsoleDevice gives its
                    // NetworkManager, followed by a comma and a space.
                    Assert.True(plugin.Until(() => plugin.Status("AvoTalkStatusLabel") == "AvoTalk connected to Test Console, "), plugin.Status("AvoTalkStatusLabel"));
                }
                Assert.True(plugin.Until(() => plugin.Status("AvoTalkStatusLabel") == "No AvoTalk connections!"), plugin.Status("AvoTalkStatusLabel"));
            }
        }

        // The media server's map files, V2 or V3 layout, in a folder of their own
        sealed class Maps
        {
            /// <summary>
            /// Each Maps gets a new folder named by a GUID, so runs do not share files;
            /// Plugin.Dispose deletes it.
            /// </summary>
            public string Folder = Path.Combine(Path.GetTempPath(), "weltezo-hippo-" + Guid.NewGuid().ToString("N"));
            /// <summary>
            /// A layout leaves the files it does not write at "-", and Plugin copies that into the
            /// settings as it is.
            /// </summary>
            public string Stage = "-", MediaMap = "-", DmxMap = "-", DmxMediaMap = "-", MediaFolder = "-";

            /// <summary>
            /// Short bytes that differ by name, so a swatch reply can be matched byte for byte to
            /// the media it came from.
            /// </summary>
            public static byte[] Thumb(string name) { return System.Text.Encoding.ASCII.GetBytes("PNG " + name); }

            /// <summary>
            /// Creates any subfolder in the name, such as Media, before writing, and returns the
            /// full path for the settings.
            /// </summary>
            string Write(string name, string text)
            {
                string file = Path.Combine(Folder, name);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, text);
                return file;
            }

            public static Maps V2()
            {
                Maps maps = new Maps();
                maps.Stage = maps.Write("stage.xml", "<show><mapping><device desc='DMX preset' enabled='no' setup='1,1,20' />" +
                    "<device desc='DMX full' enabled='yes' setup='1,1,255' /></mapping></show>");
                maps.MediaMap = maps.Write("mediamap.xml", "<MediaMap numgroup='2'><group id='1' name='Intro'><media name='Clouds' thumb='clouds.png' />" +
                    "</group><group id='2' name='Finale'><media name='Fire' thumb='fire.png' /></group></MediaMap>");
                return maps;
            }

            public static Maps V3()
            {
                Maps maps = new Maps();
                // Layer 2 alone has its mapped attribute in double quotes, so the change test's
                // Replace flips exactly that one.
                maps.DmxMap = maps.Write("DmxMap.xml", "<mapping><dmx protocol='artnet' universe='3'>" +
                    "<var name='Output1' mapped='true'><var name='Master' type='MasterLayer' mapped='true' length='10' />" +
                    "<var name='Layer 1' type='Layer' mapped='true' length='30' /><var name='Layer 2' type='Layer' mapped=\"false\" length='30' /></var>" +
                    "<var name='Output2' mapped='true'><var name='Pan' type='MasterPan' mapped='true' length='12' /></var></dmx></mapping>");
                // Entries are listed out of order, and idx 256 does not fit in one byte. The
                // personality XML shows 255 and 256 landing in different banks.
                maps.DmxMediaMap = maps.Write("DMXMediaMap.xml", "<DMXMediaMap><Entry idx='256' media='m256' /><Entry idx='0' media='m0' />" +
                    "<Entry idx='1' media='m1' /><Entry idx='255' media='m255' /></DMXMediaMap>");
                maps.MediaFolder = Path.Combine(maps.Folder, "Media");
                // Each media id gets an .nfo file whose name value becomes the Name in the
                // personality XML, as Last and Ocean do, plus a thumbnail made by Thumb.
                foreach (string media in new[] { "m0:Sunrise", "m1:Sunset", "m255:Last", "m256:Ocean" })
                {
                    string[] parts = media.Split(':');
                    maps.Write(Path.Combine("Media", parts[0] + ".nfo"), "<MediaFileInfo><UserInfo><Info name='name' value='" + parts[1] + "' /></UserInfo></MediaFileInfo>");
                    // The Media folder exists by now because the Write just above created it.
                    File.WriteAllBytes(Path.Combine(maps.MediaFolder, parts[0] + ".thumb.png"), Thumb(parts[0]));
                }
                return maps;
            }
        }

        // The plug-in's window, started as its Program starts it, with its settings pointed at the maps
        sealed class Plugin : IDisposable
        {
            readonly MainForm form;
            readonly Maps maps;
            /// <summary>
            /// Saved before the constructor points the process-wide working directory at the base
            /// directory; Dispose puts it back.
            /// </summary>
            readonly string directory = Environment.CurrentDirectory;

            public Plugin(Maps maps)
            {
                this.maps = maps;
                // Settings.Default is reached by reflection and changed in memory only, before
                // MainForm is constructed. It is shared by the whole process, so each Plugin sets
                // all six map keys afresh.
                SettingsBase settings = (SettingsBase)typeof(MainForm).Assembly.GetType("Weltezo.HippoPlugin.Properties.Settings").GetProperty("Default").GetValue(null);
                settings["HippoStageFile"] = maps.Stage;
                settings["HippoExpressFile"] = "-";
                settings["HippoMediaMapFile"] = maps.MediaMap;
                settings["Hippo3DmxMap"] = maps.DmxMap;
                settings["Hippo3MediaMap"] = maps.DmxMediaMap;
                settings["Hipp03MediaFolder"] = maps.MediaFolder;
                // The personalities are read from the current directory, as when started from its folder
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

                form = Ui.Run(() =>
                {
                    var window = new MainForm();
                    window.Show();
                    return window;
                });
            }

            /// <summary>
            /// Searches the window's whole control tree for the name. An unknown name throws
            /// IndexOutOfRangeException at [0].
            /// </summary>
            public string Status(string label)
            {
                return Ui.Run(() => form.Controls.Find(label, true)[0].Text);
            }

            // The window runs on the tests' WinForms thread meanwhile
            public T Wait<T>(Func<T> value, int milliseconds = 20000) where T : class
            {
                // Polls every 50 ms until value returns non-null or the deadline passes, and
                // returns the last value, so null means a timeout.
                DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
                T result;
                while ((result = value()) == null && DateTime.Now < end)
                    Thread.Sleep(50);
                return result;
            }

            public bool Until(Func<bool> condition)
            {
                // Maps true to "" and false to null so that Wait's non-null test can serve
                // conditions. The result is false once 20 s pass without the condition holding.
                return Wait(() => condition() ? "" : null) != null;
            }

            public void Dispose()
            {
                // After the window is closed and disposed, the working directory is restored and
                // the map folder is deleted with everything in it.
                Ui.Run(() =>
                {
                    form.Close();
                    form.Dispose();
                });
                Environment.CurrentDirectory = directory;
                Directory.Delete(maps.Folder, true);
            }
        }

        // A console-type device in an AppDomain of its own: the AvoTalk library keeps the TCP port it
        // listens on in a static field, so two devices cannot share one domain.
        sealed class Console : IDisposable
        {
            /// <summary>
            /// The new domain takes this domain's setup, so it loads the same test assemblies.
            /// </summary>
            readonly AppDomain domain = AppDomain.CreateDomain("console", null, AppDomain.CurrentDomain.SetupInformation);
            public readonly ConsoleDevice Device;

            public Console()
            {
                // CreateInstanceAndUnwrap builds the ConsoleDevice inside the new domain and
                // returns a proxy, which works because ConsoleDevice derives from
                // MarshalByRefObject. Every call on Device crosses into that domain.
                Device = (ConsoleDevice)domain.CreateInstanceAndUnwrap(typeof(ConsoleDevice).Assembly.FullName, typeof(ConsoleDevice).FullName);
            }

            public void Dispose()
            {
                // (the domain stays loaded: Mono 6.8 can abort while unloading a domain that used sockets)
                Device.Close();
            }

            /// <summary>
            /// Each value is cast to an unsigned 16-bit number and laid out in BitConverter's byte
            /// order, so U16(1, 101) gives four bytes; values above 65535 wrap through the cast.
            /// </summary>
            public static byte[] U16(params int[] values) { return values.SelectMany(v => BitConverter.GetBytes((ushort)v)).ToArray(); }

            public static BinaryReader Reader(byte[] data) { return new BinaryReader(new MemoryStream(data)); }

            public static string Text(BinaryReader reader) { return new string(SAvoTString.ReadAvoTalkString(reader).StringValue); }

            /// <summary>
            /// Null passes through so that Wait keeps polling. Otherwise it skips a block whose
            /// 32-bit length comes first, reads the count, requires the next 32-bit field to be 2,
            /// and then reads that many 16-bit ids.
            /// </summary>
            public static ushort[] FixtureIds(byte[] collection)
            {
                if (collection == null) return null;
                BinaryReader reader = Reader(collection);
                reader.ReadBytes((int)reader.ReadUInt32());
                int count = (int)reader.ReadUInt32();
                Assert.Equal(2u, reader.ReadUInt32());
                return Enumerable.Range(0, count).Select(i => reader.ReadUInt16()).ToArray();
            }
        }

        /// <summary>
        /// Lives in the console's domain and is used from the test through a proxy. Its public
        /// methods take and return only strings, byte arrays, enums and ints, which cross the
        /// boundary by value.
        /// </summary>
        public sealed class ConsoleDevice : MarshalByRefObject
        {
            sealed class NoFido : IFidoInterface
            {
                public void NotifyHippoConnected() { }
                public void NotifyConsoleConnected() { }
                public void NotifyConsoleDisconnected() { }
            }

            /// <summary>
            /// Registers only the five reply kinds the tests ask for. Messages arrive from the
            /// network side into a BlockingCollection, so Next can wait on them from the test's
            /// calls.
            /// </summary>
            sealed class Replies : NetworkModule
            {
                public readonly BlockingCollection<AvoTalkMessageEx> Received = new BlockingCollection<AvoTalkMessageEx>();

                public Replies(NetworkManager manager) : base(manager)
                {
                    foreach (AT reply in new[] { AT.FixtureCount, AT.FixtureIds, AT.FixtureInfo, AT.Personality, AT.Swatch })
                        RegisterMessage(reply);
                }

                public override void OnMessage(AvoTalkMessageEx message) { Received.Add(message); }

                public override void OnNewDevice(AvoTalkDevice newDevice) { }
            }

            readonly NetworkManager manager;
            readonly Replies replies;

            public ConsoleDevice()
            {
                manager = new NetworkManager(new NoFido(), new DeviceId("TC:000001"), "Test", "Console", "Test Console", true, true, AvoTalkLib.AvoTalkType.Console);
                replies = new Replies(manager);
                manager.AddNewHandler(replies);
            }

            // The plug-in's device id once it is found and linked over TCP, else null
            public string FindHippotizer()
            {
                // Discovery alone is not enough: the device must be of Hippotizer type and report
                // TCP enabled, and the first such device is taken.
                AvoTalkDeviceEx hippo = manager.Devices.OfType<AvoTalkDeviceEx>().FirstOrDefault(d => d.Type == AvoTalkLib.AvoTalkType.Hippotizer && d.IsTCPEnabled());
                return hippo == null ? null : hippo.Id.ToString();
            }

            public void Send(string to, AT id, byte[] payload)
            {
                AvoTalkMessage message = manager.CreateNewMessage();
                message.CreatePacket(id, payload);
                manager.Send(new DeviceId(to), message);
            }

            public byte[] Ask(string to, AT request, byte[] payload, AT reply)
            {
                Send(to, request, payload);
                // A sub-packet count of -1 accepts any message of the reply kind.
                return Next(reply, -1);
            }

            // The payload of the next message of that kind (collections: with that many sub packets)
            public byte[] Next(AT reply, int subPackets)
            {
                AvoTalkMessageEx message;
                // Each TryTake waits up to 5 s. A message of another kind or count is taken and
                // dropped, and ConvertToCollectionMessage runs only when a count is asked for.
                // Null means 5 s passed with nothing queued.
                while (replies.Received.TryTake(out message, 5000))
                {
                    if (message.PacketId == reply && (subPackets < 0 || AvoTalkCollectionMessage.ConvertToCollectionMessage(message).SubPacketCount == subPackets))
                        return message.PacketData;
                }
                return null;
            }

            public void Close()
            {
                manager.Close();
            }
        }
    }
}
