/*
 * Builds AvoTalk messages, turns each into the bytes a socket sends (header, then payload) and
 * parses those bytes back, so every message check covers both writing and reading. The tests check
 * that header fields survive the round trip, that cut-short or foreign data is refused, that
 * collection messages carry sub packets of one size or of mixed sizes, and that device ids parse
 * and print as two letters, a colon and six hex digits. The last test turns bank and clip entries
 * of the fixture list into personality XML and reads that XML back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Weltezo.ActiveFixture;
using Weltezo.AvoTalk;
using Xunit;
using AT = Weltezo.AvoTalk.AvoTalkLib.AvoTalk;

namespace Weltezo.Tests.AvoTalk
{
    // The rules the plug-in's AvoTalk jobs rest on: headers, collection messages, device ids, personalities.
    public class AvoTalkTests
    {
        // What a socket puts on the wire for a message: header then payload.
        static byte[] Wire(AvoTalkMessage message)
        {
            // The header's bytes come first and the payload follows directly, with no framing, so
            // the receiving side must take the payload length from the header.
            return message.Header.ToByteArray().Concat(message.PacketData).ToArray();
        }

        static AvoTalkMessageEx Receive(byte[] wire)
        {
            // The length passed is the array's own length, so an array cut short reads as a short
            // packet rather than a padded one.
            return new AvoTalkMessageEx(new AvoTalkMessage(wire, (uint)wire.Length));
        }

        [Fact]
        public void MessageHeaderRoundTrip()
        {
            AvoTalkMessage sent = new AvoTalkMessage();
            sent.DeviceId = new DeviceId("MV:1BF001");
            sent.CreatePacket(AT.SetDmxAddress, new byte[] { 1, 0, 101, 0 });
            sent.Index = 0x1234;
            sent.PacketIndex = 1;

            AvoTalkMessageEx received = Receive(Wire(sent));
            Assert.True(received.IsValid());
            Assert.True(received.IsComplete());
            Assert.Equal("MV:1BF001", received.DeviceId.ToString());
            Assert.Equal(AT.SetDmxAddress, received.PacketId);
            Assert.Equal((ushort)0x1234, received.Index);
            Assert.Equal((ushort)1, received.PacketIndex);
            Assert.Equal(new byte[] { 1, 0, 101, 0 }, received.PacketData);

            // A packet cut short is not complete; another protocol name is not valid
            byte[] wire = Wire(sent);
            // With its last byte dropped, the buffer holds one byte less than the header's packet
            // size claims, so IsComplete reports false.
            Assert.False(Receive(wire.Take(wire.Length - 1).ToArray()).IsComplete());
            wire[0] = (byte)'X';
            Assert.False(Receive(wire).IsValid());
        }

        [Fact]
        public void CollectionMessages()
        {
            AvoTalkCollectionMessage ids = new AvoTalkCollectionMessage(new AvoTalkMessage());
            ids.CreatePacket(AT.FixtureIds, null);
            foreach (ushort id in new ushort[] { 0, 1, 7 })
                ids.AddSubPacket(BitConverter.GetBytes(id));
            // Each id is two bytes, so the expected size is 12 + 3 × 2 = 18.
            Assert.Equal((uint)(12 + 3 * 2), ids.PacketSize);

            // The reply FixtureIds is a collection: it reads back with its sub packets
            AvoTalkCollectionMessage back = AvoTalkCollectionMessage.ConvertToCollectionMessage(Receive(Wire(ids)));
            Assert.True(back.IsComplete());
            // All three sub packets are 2 bytes, so the read-back message reports a common
            // SubPacketSize of 2.
            Assert.Equal(3, back.SubPacketCount);
            Assert.Equal(2, back.SubPacketSize);
            Assert.Equal(ids.PacketData, back.PacketData);

            // Sub packets of different sizes each carry their own size
            AvoTalkCollectionMessage mixed = new AvoTalkCollectionMessage(new AvoTalkMessage());
            mixed.CreatePacket(AT.FixtureProperties, null);
            mixed.AddCollectionHeader(new byte[] { 9 });
            mixed.AddSubPacket(new byte[] { 1 });
            mixed.AddSubPacket(new byte[] { 2, 3, 4 });
            // Each sub packet is preceded by a 4-byte size, so 12 + 1 (collection header) + (4 +
            // 1) + (4 + 3) = 25.
            Assert.Equal((uint)(12 + 1 + 4 + 1 + 4 + 3), mixed.PacketSize);
            back = AvoTalkCollectionMessage.ConvertToCollectionMessage(Receive(Wire(mixed)));
            // When the sizes differ, the read-back message reports SubPacketSize 0.
            Assert.Equal(0, back.SubPacketSize);
            Assert.Equal(mixed.PacketData, back.PacketData);

            // A sub packet running past the end leaves the message incomplete and invalid
            byte[] wire = Wire(mixed);
            // The header's size byte is lowered by 3 and the buffer is cut by 3 bytes, so header
            // and buffer agree on 22. The last sub packet's own size prefix still claims 3 bytes,
            // which now lie past the end.
            wire[34] -= 3;   // header PacketSize
            back = AvoTalkCollectionMessage.ConvertToCollectionMessage(Receive(wire.Take(wire.Length - 3).ToArray()));
            Assert.False(back.IsComplete());
            Assert.False(back.IsValid());

            // The request carries no collection
            AvoTalkMessage request = new AvoTalkMessage();
            request.CreatePacket(AT.RequestFixtureIds, new byte[0]);
            // RequestFixtureIds is not a collection packet id, so converting it throws instead of
            // returning a collection with no sub packets.
            Assert.Throws<InvalidOperationException>(() => AvoTalkCollectionMessage.ConvertToCollectionMessage(Receive(Wire(request))));
        }

        [Fact]
        public void DeviceIdParsing()
        {
            DeviceId id = new DeviceId("MV:1BF001");
            // The two manufacturer letters are packed into one number, the first letter in the
            // high byte.
            Assert.Equal(('M' << 8) + 'V', id.Manufacturer);
            Assert.Equal(0x1BF001u, id.Device);
            Assert.Equal("MV:1BF001", id.ToString());
            // Equals compares by value: a new id built from the same manufacturer and device
            // number equals the parsed one.
            Assert.True(new DeviceId(id.Manufacturer, id.Device).Equals(id));
            Assert.Equal("BR:FFFFFF", DeviceId.Broadcast.ToString());
            Assert.Equal(0xFFFFFFu, DeviceId.Broadcast.Device);
            Assert.Equal(1u, DeviceId.Multicast.Device);

            // The local id comes from this machine's processor id: manufacturer, then six hex digits
            DeviceId.GenerateLocalId("MV", 1);
            // Only six uppercase hex digits are allowed after the colon, so the value taken from
            // the processor id must fit in 24 bits.
            Assert.Matches(new Regex("^MV:[0-9A-F]{6}$"), DeviceId.LocalId.ToString());
            Assert.True(new DeviceId(DeviceId.LocalId.ToString()).Equals(DeviceId.LocalId));
        }

        [Fact]
        public void PersonalityBuilding()
        {
            // Both fixtures are on the same device and differ only in their index, 1 and 0.
            FixtureId media = new FixtureId(new DeviceId("MV:000001"), 1);
            FixtureId master = new FixtureId(new DeviceId("MV:000001"), 0);
            ActiveFixtures fixtures = new ActiveFixtures();
            fixtures.Add(master, "Master", 10);
            fixtures.Add(media, "Layer", 30);
            fixtures.SetPersonalityString(master, "<Fixture><Control><Attribute ID='Intensity' /></Control></Fixture>");
            fixtures.SetPersonalityString(media, "<Fixture><Control><Attribute ID='Bank' /><Attribute ID='Clip' /></Control></Fixture>");

            // Functions are numbered from 1 in the order they are added. A bank added with true
            // gets Swatch "1" and one added with false gets an empty Swatch. Each clip's Swatch
            // pairs its bank with its position in that bank: Fire is added after Finale and
            // becomes 2-1.
            fixtures.AddBankAttributeToPersonalities(0, 0, 0, "Intro", true);
            fixtures.AddClipAttributeToPersonalities(0, 0, 0, 0, "Clouds");
            fixtures.AddClipAttributeToPersonalities(1, 0, 1, 1, "Rain");
            fixtures.AddBankAttributeToPersonalities(1, 1, 1, "Finale", false);
            fixtures.AddClipAttributeToPersonalities(0, 1, 0, 0, "Fire");

            XmlDocument xml = new XmlDocument();
            // GetPersonality returns the personality as an XML string, so it is parsed here before
            // XPath is used.
            xml.LoadXml(fixtures.GetPersonality(media));
            XmlNodeList banks = xml.SelectNodes("/Fixture/Control/Attribute[@ID='Bank']/Function");
            Assert.Equal(new[] { "1|Intro|'Intro'|0~0|1", "2|Finale|'Finale'|1~1|" },
                banks.Cast<XmlElement>().Select(f => string.Join("|", f.GetAttribute("ID"), f.GetAttribute("Name"), f.GetAttribute("Display"), f.GetAttribute("Dmx"), f.GetAttribute("Swatch"))));
            XmlNodeList clips = xml.SelectNodes("/Fixture/Control/Attribute[@ID='Clip']/Function");
            Assert.Equal(new[] { "1|Clouds|0~0|1-1", "2|Rain|1~1|1-2", "3|Fire|0~0|2-1" },
                clips.Cast<XmlElement>().Select(f => string.Join("|", f.GetAttribute("ID"), f.GetAttribute("Name"), f.GetAttribute("Dmx"), f.GetAttribute("Swatch"))));
            // Each bank's condition lists its clips' ids
            Assert.Equal(new[] { "1|1,2|'Bank'==1", "2|3|'Bank'==2" },
                xml.SelectNodes("//Condition").Cast<XmlElement>().Select(c => string.Join("|", c.GetAttribute("Name"), c.GetAttribute("ID"), c.GetAttribute("If"))));

            // A personality without bank or clip attributes is left as it was
            Assert.Equal("<Fixture><Control><Attribute ID=\"Intensity\" /></Control></Fixture>", fixtures.GetPersonality(master));
            // A fixture that was never added gives an empty string, not null.
            Assert.Equal("", fixtures.GetPersonality(new FixtureId(new DeviceId("MV:000001"), 9)));
        }
    }
}
