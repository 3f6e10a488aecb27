/*
 * Answers AvoTalk requests from connected devices about the fixtures held by the local fixture
 * store, and lets them set a fixture's DMX address. The constructor registers six request packet
 * ids and subscribes to the store's new-fixture event, which multicasts the current fixture id
 * list. OnMessage routes each request by packet id to a handler that reads little-endian fields
 * from the packet, queries the store and replies to the sending device. Store calls are bracketed
 * by Manager.GetFido and Manager.ReleaseFido, and replies are built and sent after the release.
 * Console devices connecting or disconnecting are passed on to the store as notifications.
 */
using Weltezo.AvoTalk;
using static Weltezo.AvoTalk.AvoTalkLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Weltezo.ActiveFixture
{
    using AvoTalk = global::Weltezo.AvoTalk.AvoTalkLib.AvoTalk;

    public class ActiveFixtureServer : NetworkModule
    {
        public ActiveFixtureServer(NetworkManager Manager) : base(Manager)
        {
            RegisterMessage(AvoTalk.RequestPersonality);
            RegisterMessage(AvoTalk.RequestFixtureCount);
            RegisterMessage(AvoTalk.RequestFixtureInfo);
            RegisterMessage(AvoTalk.RequestSwatch);
            RegisterMessage(AvoTalk.SetDmxAddress);
            RegisterMessage(AvoTalk.RequestFixtureIds);

            // The handler is attached while the store is held; the subscription stays in place
            // after ReleaseFido, so later new fixtures keep triggering multicasts.
            IFido Fido = (IFido)Manager.GetFido();
            Fido.NewFixture += Fido_NewFixture;
            Manager.ReleaseFido();
        }

        /// <summary>
        /// Any new fixture causes the full id list to be multicast rather than just the added id,
        /// so receivers can replace their whole list.
        /// </summary>
        void Fido_NewFixture(object sender, EventArgs e)
        {
            SendFixtureIds(DeviceId.Multicast);
        }

        public override void OnMessage(AvoTalkMessageEx Message)
        {
            // Packet ids not listed here fall through silently with no reply.
            switch (Message.PacketId)
            {
                case AvoTalk.RequestFixtureCount:
                    SendFixtureCount(Message.DeviceId);
                    break;
                case AvoTalk.RequestFixtureIds:
                    SendFixtureIds(Message.DeviceId);
                    break;
                case AvoTalk.RequestFixtureInfo:
                    SendFixtureInfo(Message);
                    break;
                case AvoTalk.RequestPersonality:
                    SendPersonality(Message);
                    break;
                case AvoTalk.SetDmxAddress:
                    SetDmx(Message);
                    break;
                case AvoTalk.RequestSwatch:
                    SendSwatch(Message);
                    break;
            }
        }

        public override void OnNewDevice(AvoTalkDevice NewDevice)
        {
            // Null devices and non-console device types are ignored.
            if ((NewDevice != null) && (NewDevice.Type == AvoTalkType.Console))
            {
                IFido Fido = (IFido)Manager.GetFido();
                Fido.NotifyConsoleConnected();
                Manager.ReleaseFido();
            }
        }

        public override void OnDeviceRemoved(AvoTalkDevice device)
        {
            // Mirrors OnNewDevice, so each console connect notification can be paired with a
            // disconnect.
            if ((device != null) && (device.Type == AvoTalkType.Console))
            {
                IFido Fido = (IFido)Manager.GetFido();
                Fido.NotifyConsoleDisconnected();
                Manager.ReleaseFido();
            }
        }

        void SendFixtureCount(DeviceId Id)
        {
            AvoTalkMessage Message = Manager.CreateNewMessage();
            List<FixtureId> IdList;
            IFido Fido = (IFido)Manager.GetFido();
            // The ids are copied into a list before release, and the count is taken from that
            // copy.
            IdList = new List<FixtureId>(Fido.GetMyFixtureIds());
            Manager.ReleaseFido();
            BinaryWriter BinStream = new BinaryWriter(new MemoryStream());

            // The count is sent as a 16-bit value, so more than 65535 fixtures would be truncated
            // by the cast.
            BinStream.Write((ushort)IdList.Count);
            Message.CreatePacket(AvoTalk.FixtureCount, ((MemoryStream)BinStream.BaseStream).ToArray());
            SendMessage(Id, Message);
        }

        void SendFixtureIds(DeviceId Id)
        {
            AvoTalkCollectionMessage Message = new AvoTalkCollectionMessage(Manager.CreateNewMessage());
            IFido Fido = (IFido)Manager.GetFido();
            List<FixtureId> IdList = new List<FixtureId>(Fido.GetMyFixtureIds());
            Manager.ReleaseFido();
            BinaryWriter BinStream;

            // The outer packet carries no payload of its own; each fixture becomes one sub-packet
            // holding only its Fixture field. An empty list still sends a packet, just with no
            // sub-packets.
            Message.CreatePacket(AvoTalk.FixtureIds, null);
            foreach (FixtureId curId in IdList)
            {
                BinStream = new BinaryWriter(new MemoryStream());
                BinStream.Write(curId.Fixture);

                Message.AddSubPacket((MemoryStream)BinStream.BaseStream);
            }
            SendMessage(Id, Message);
        }

        void SendFixtureInfo(AvoTalkMessage Message)
        {
            ushort Index = 0;
            FixtureId FId;
            string Name;
            SFixtureInfo Info = new SFixtureInfo();
            AvoTalkMessage FixtureInfo = Manager.CreateNewMessage();

            // At least two bytes are needed, which is the size of the ushort index.
            if (Message.PacketSize >= Marshal.SizeOf(Index))
            {
                byte[] Data = Message.PacketData;
                // The index is little-endian: bytes 0x05 0x01 give 5 + 1 * 256 = 261.
                Index = (ushort)(Data[0] + (Data[1] * 256));
                // The index is always paired with this node's own id, so only local fixtures can
                // be addressed.
                FId = new FixtureId(Manager.MyId, Index);

                IFido Fido = (IFido)Manager.GetFido();
                Name = Fido.GetMyFixtureName(FId);
                // An unknown index gives a null name, and then no reply is sent at all.
                if (Name == null)
                {
                    Manager.ReleaseFido();
                    return;
                }
                Info.Index = Index;
                Info.Name = new SAvoTString(Name.ToCharArray());
                Info.DmxChannels = Fido.GetMyNumChannels(FId);
                Info.DmxUniverse = Fido.GetMyDmxUniverse(FId);
                Info.DmxAddress = Fido.GetMyDmxAddress(FId);
                Manager.ReleaseFido();
                byte[] Pack = Info.ToByteArray();
                FixtureInfo.CreatePacket(AvoTalk.FixtureInfo, Pack);
                SendMessage(Message.DeviceId, FixtureInfo);
            }
        }

        void SendPersonality(AvoTalkMessage Message)
        {
            AvoTalkMessage Pers = Manager.CreateNewMessage();
            FixtureId FId;
            ushort Index = 0;
            SPersonality Info = new SPersonality();

            // Same two-byte little-endian index parsing as SendFixtureInfo.
            if (Message.PacketSize >= Marshal.SizeOf(Index))
            {
                byte[] Data = Message.PacketData;
                Index = (ushort)(Data[0] + (Data[1] * 256));
                FId = new FixtureId(Manager.MyId, Index);

                Info.Index = Index;
                Info.PersType = 1;
                IFido Fido = (IFido)Manager.GetFido();
                Info.Personality = new SAvoTString(Fido.GetMyPersonality(FId).ToCharArray());
                Manager.ReleaseFido();
                byte[] Pack = Info.ToByteArray();
                Pers.CreatePacket(AvoTalk.Personality, Pack);
                SendMessage(Message.DeviceId, Pers);
            }
        }

        void SendSwatch(AvoTalkMessage Message)
        {
            SSwatch Info = new SSwatch();
            string Id;
            string FileName;
            AvoTalkMessage Swatch = Manager.CreateNewMessage();

            // Four bytes are required before the string id is read with the AvoTalk string reader.
            if (Message.PacketSize >= 4)
            {
                byte[] Data = Message.PacketData;
                BinaryReader Stream = new BinaryReader(new MemoryStream(Data));
                Id = new string(SAvoTString.ReadAvoTalkString(Stream).StringValue);
                IFido Fido = (IFido)Manager.GetFido();
                FileName = Fido.GetMyActiveFixtureSwatch(Manager.MyId, Id);
                Manager.ReleaseFido();
                // If no swatch file exists for the id, the request gets no reply.
                if (!File.Exists(FileName))
                {
                    return;
                }
                Info.Id = new SAvoTString(Id.ToCharArray());
                Info.SwatchType = 1;
                byte[] bytes;
                using (FileStream fs = new FileStream(FileName, FileMode.Open, FileAccess.Read))
                using (BinaryReader br = new BinaryReader(fs))
                {
                    bytes = br.ReadBytes((int)fs.Length);
                    // Size records the file length so the receiver can tell where the appended
                    // image bytes end.
                    Info.Size = (uint)fs.Length;
                }
                byte[] Pack = Info.ToByteArray();
                Swatch.CreatePacket(AvoTalk.Swatch, Pack);
                // The raw file bytes follow the fixed swatch header in the same packet.
                Swatch.ExtendPacket(bytes, bytes.Length, false);
                SendMessage(Message.DeviceId, Swatch);
            }
        }

        void SetDmx(AvoTalkMessage Message)
        {
            FixtureId FId;
            ushort Dmx = 0;
            ushort DmxAddress = 0;

            // Four bytes are needed: fixture index then DMX address, both little-endian. For
            // example, 02 00 01 02 sets fixture 2 to address 1 + 2 * 256 = 513.
            if (Message.PacketSize >= Marshal.SizeOf(Dmx) + Marshal.SizeOf(DmxAddress))
            {
                byte[] Data = Message.PacketData;
                Dmx = (ushort)(Data[0] + (Data[1] * 256));
                DmxAddress = (ushort)(Data[2] + (Data[3] * 256));
                FId = new FixtureId(Manager.MyId, Dmx);
                IFido Fido = (IFido)Manager.GetFido();
                // No acknowledgement is sent back to the requester.
                Fido.SetMyDmxAddress(FId, DmxAddress);
                Manager.ReleaseFido();
            }
        }

        /// <summary>
        /// Pushes the current fixture count to every connected device, using the same FixtureCount
        /// packet that answers RequestFixtureCount, but it reads the store's count directly instead
        /// of counting ids.
        /// </summary>
        public void SendFixtureChanged()
        {
            AvoTalkMessage Update = Manager.CreateNewMessage();
            ushort Index = 0;
            IFido Fido = (IFido)Manager.GetFido();
            Index = Fido.GetMyFixtureCount();
            Manager.ReleaseFido();
            byte[] Data = new byte[2];
            // The count is written low byte first: 300 gives 300 mod 256 = 44, then 300 / 256 = 1.
            Data[0] = (byte)Index;
            Data[1] = (byte)(Index / 256);
            Update.CreatePacket(AvoTalk.FixtureCount, Data);
            SendMessageToAllConnected(Update);
        }
    }
}
