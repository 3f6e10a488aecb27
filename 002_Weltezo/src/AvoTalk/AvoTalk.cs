using System;
using System.IO;
using System.Text;
using System.Management;
using System.Resources;
using System.Collections;
using System.Reflection;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using AvoUniPC = Weltezo.AvoTalk;
using System.Collections.Generic;

namespace Weltezo.AvoTalk {
////////////////////////////////////////////////////////////////////////////////////////////////////////////
//                                                                                                        //
//                                           AvoTalkSocket                                                //
//                                                                                                        //
////////////////////////////////////////////////////////////////////////////////////////////////////////////

class AvoTalkSocket
{
	AvoTalkManager Manager;									// Pointer to the master manager
	bool SocketOpen = false;								// Set while socket is running
	UdpClient server;										// UDP server socket
		
	Socket listenSocket;									// Socket used to listen for incomming multicasts
	Thread listenThread;									// Thread listening for incomming multicasts

	object SocketLock = "Locking object";					// Thread lock object

	public AvoTalkSocket(AvoTalkManager Manager)
	{
		this.Manager = Manager;								// Respond to Message with callbacks to this AvoTalkManager
	}

	public bool Open(bool sendOnly)
	{

		if(SocketOpen == false) {							// Check we're not already listening
			SocketOpen = true;								// Yes we will be after this call

            if (!sendOnly)
            {

                IPEndPoint listenEp = new IPEndPoint(IPAddress.Any, 4423);
                listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // ReuseAddress lets other listeners on this host bind port 4423 as well.
                listenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listenSocket.Bind(listenEp);

                ThreadStart threadDelegate = new ThreadStart(read);
                listenThread = new Thread(threadDelegate);
                listenThread.Name = "AvoTalk UDP listen thread";
                listenThread.Start();
            }
            else
            {

                // Send-only socket, we can use any local port
                IPEndPoint ipep = new IPEndPoint(IPAddress.Any, 0);
                server = new UdpClient(ipep);
            }
			return true;
		}
		else {
			return false;
		}
	}

	public void Close()
	{
		// SocketOpen is cleared before the socket closes, so the listen thread, woken by the
		// failed receive, sees it and exits. Join then waits for that exit.
		SocketOpen = false;
        if (listenSocket != null) listenSocket.Close(); // Cheap, but more efficient than looping with select and a blocking time out...
        if (listenThread != null) listenThread.Join();
	}



	public bool SendMessage(AvoTalkMessageEx Message, string DestinationIP)
	{
        if (String.IsNullOrEmpty(DestinationIP))
        {
            // Dig up the IP to use from the message itself.
            DestinationIP = Message.IPAddress;
        }

		// The buffer is sized from the header's PacketSize, so PacketData must be exactly
		// PacketSize bytes. A longer payload overruns the fixed-size MemoryStream with
		// NotSupportedException, and a shorter one leaves trailing zeros.
		byte[] byteMessage = new byte[Message.Size];

		// Packet index 1 makes the receiver treat the datagram as the start of a message.
		Message.PacketIndex = 1;													// Set up the Message Index in the header
		Message.Index = Manager.NextMessageIndex;									// Get the next available index from AvoTalkManager
		
		byte[] byteHeader = Message.Header.ToByteArray();							// Convert the headers to byte streams
		using(BinaryWriter byteMessageStream = new BinaryWriter(new MemoryStream(byteMessage)))
		{
			byteMessageStream.Write(byteHeader);									// Populate the rest of the packet

			byte[] payload = Message.PacketData;									// Get the message payload
			byteMessageStream.Write(payload, 0, payload.Length);					// Append the message payload

            byteMessageStream.Close();
		}

		// p advances by the whole length, so the body runs once and the whole message goes out as
		// a single datagram.
		for(int p = 0; p < byteMessage.Length; p = p + byteMessage.Length) {		// Break down the message into valid packet sizes
			if(SocketOpen == false) {												// If the socket no longer exists, re-open it
				// Reopening is send-only, which creates the UdpClient on an ephemeral port.
				Open(true);
			}
			if(SocketOpen) {														// Check that the socket is open
				IPEndPoint destEp = new IPEndPoint(IPAddress.Parse(DestinationIP), 4423);

				server.Send(byteMessage, byteMessage.Length, destEp);				// Send out the packet
			}
			else {
				return false;														// Cannot send, the socket is closed
			}
		}

		return true;
	}

    public bool BroadcastMessage(AvoTalkMessageEx Message)
    {
        return SendMessage(Message, IPAddress.Broadcast.ToString());
    }

	public void read()
	{
		while(SocketOpen) {														// Repeat while we're supposed to be listening

			AvoTalkMessageEx rawMessage;										// This is the message we will pass out to callbacks

			AvoTalkMessageEx NewMessage = null;									// A new message is by defauly created to this message
			EndPoint sender = (EndPoint)new IPEndPoint(IPAddress.Any, 4423);

            byte[] buffer = new byte[64500];
            int received = 0;

            try
            {
                // This blocks until a datagram arrives. Close unblocks it by closing the socket,
                // which surfaces here as an Interrupted error.
                received = listenSocket.ReceiveFrom(buffer, ref sender);
            }
            catch (SocketException e)
            {
                switch(e.SocketErrorCode)
                {
                    case SocketError.Interrupted:
                        if (SocketOpen == false) return;
                        break;
                    case SocketError.TimedOut:
                        continue;
                }
            }


			rawMessage = new AvoTalkMessageEx(new AvoTalkMessage(buffer,(uint)received));	// Extract the data from this buffer
			
			// Packet 1 always starts a new message. A later packet with no stored entry for its
			// device is dropped.
			if(rawMessage.PacketIndex == 1) {									// Check we've been sent the first packet of this AvoTalk message
				NewMessage = rawMessage;										// This is fresh message
				// The sender address is set only on the first packet, since that is the object
				// kept through reassembly.
				NewMessage.IPAddress = ((IPEndPoint)sender).Address.ToString();	// Make sure the message knows who sent it
			}																	// Extended packet
			else if(LatestMessages.Contains(rawMessage.DeviceId.ToString())) {				// Check that we do have a previous message in this sequence
				NewMessage = (AvoTalkMessageEx)LatestMessages[rawMessage.DeviceId.ToString()];	// Get the previous message
				// It is taken out while processed, so a complete message leaves the table and an
				// incomplete one is stored again below.
				LatestMessages.Remove(NewMessage.DeviceId.ToString());						// Get it off the list while we process it

				// The stored message is extended only when the message index matches and the
				// packet index is exactly one higher. Any other packet is ignored, and the stored
				// message goes back into the table below while it is still incomplete.
				if(rawMessage.Index == NewMessage.Index && rawMessage.PacketIndex == NewMessage.PacketIndex + 1) {	// Check that this is the next packet of the same sequence
					// noResize is true because PacketSize in the stored header already holds the
					// total payload announced by the first packet.
					NewMessage.ExtendPacket(rawMessage.PacketData, (int)rawMessage.PacketSize, true);		// Add our packet data to the message, but don't resize it
					NewMessage.PacketIndex = rawMessage.PacketIndex;									// Update the Packet Sequence Index
				}
			}
            
			if(NewMessage != null) {
				if(NewMessage.IsComplete()) {						// Check that this sender is not still sending more

					if(NewMessage.IsValid()) {						// Prevent any invalid messages
						Manager.OnMessage(NewMessage);				// Send the Message to the manager ready for processing
					}
				}
				else {
					LatestMessages[NewMessage.DeviceId.ToString()] = NewMessage;		// Wait for the remaining packets
				}
			}

		}
	}

	/// <summary>
	/// This is static, so reassembly state is shared by every AvoTalkSocket. It is keyed by the
	/// sender's DeviceId string, which allows one message in progress per device.
	/// </summary>
	static Hashtable LatestMessages = new Hashtable();		// Hash list of multicast messages waiting for additional packets
}

public class AvoTalkMessage
{
	internal AvoTalkLib.SAvoTalkHeader header;				// The AvoTalk header for this message
	byte[] packet;											// The data for this message
    bool valid = false;                                     // Not valid until proven otherwise

	internal AvoTalkLib.SAvoTalkHeader Header		{ get { return header; } }
	public DeviceId DeviceId
    {
        get 
        {
            return new DeviceId(Header.ManufacturerId, Header.DeviceId);
        }
        set
        {
            if(value == null) {
                throw new ArgumentNullException("value");
            }

            this.header.ManufacturerId = value.Manufacturer;
            this.header.DeviceId = value.Device;
        }
    }
    
    internal int Size
    {
        get
        {
            return (int)(HeaderSize + PacketSize);
        }
    }

	internal int HeaderSize
	{
		get
		{
			return(Header.ToByteArray().Length);
		}
	}

	internal ushort Index {
		get {
			return(Header.MsgIndex);
		}
		set {
			this.header.MsgIndex = value;
		}
	}

	internal ushort PacketIndex {
		get {
			return(Header.PacketIndex);
		}
		set {
			this.header.PacketIndex = value;
		}
	}

	public uint PacketSize	{ get { return(Header.PacketSize); } }
	public AvoTalkLib.AvoTalk PacketId {	get { return(Header.PacketId); } 
                                            set { this.header.PacketId = value; } }
	internal AvoTalkMessage()
	{
		header = new AvoTalkLib.SAvoTalkHeader();
		header.Protocol = "AvoTalk".ToCharArray();
        header.Version = 2;
        valid = true;
	}

	internal AvoTalkMessage(byte[] rawMessage, uint messageSize)
	{
        BinaryReader source = new BinaryReader(new MemoryStream(rawMessage));
		source.BaseStream.Seek(0, SeekOrigin.Begin);

        header.Protocol         = System.Text.Encoding.ASCII.GetString(source.ReadBytes(20)).ToCharArray();
		header.Version          = source.ReadUInt16();
		char[] temp             = System.Text.Encoding.ASCII.GetString(source.ReadBytes(2)).ToCharArray();
        // The manufacturer id is the two bytes taken high byte first, e.g. "BR" gives 66 * 256 +
        // 82 = 16978, while the other fields are read little-endian by BinaryReader. The ASCII
        // decode turns bytes above 127 into '?' (63).
        header.ManufacturerId   = Convert.ToUInt16(temp[0] * 256 + temp[1]);
		header.DeviceId         = source.ReadUInt32();
		header.MsgIndex	        = source.ReadUInt16();
		header.PacketId			= (AvoTalkLib.AvoTalk)source.ReadUInt16();
		header.PacketIndex		= source.ReadUInt16();
		header.PacketSize		= source.ReadUInt32();

        // The fixed header is 38 bytes (20 protocol, 2 version, 2 manufacturer, 4 device, 2
        // message index, 2 packet id, 2 packet index, 4 payload size), so a 1038-byte datagram
        // yields at most 1000 payload bytes. Taking the smaller of that and PacketSize means the
        // first datagram of a longer message holds less than PacketSize, and IsComplete stays
        // false until ExtendPacket tops it up.
        packet = new byte[Math.Min(messageSize - 38u, header.PacketSize)];
        source.Read(packet, 0, (int)(Math.Min(messageSize - 38u, header.PacketSize)));
		source.Close();
		source = null;

		// Check it's a valid message
		if(Header.Protocol == "AvoTalk".ToCharArray()) {
			if(Header.Version == 2) {
				valid = true;
			}
		}
	}

    internal AvoTalkMessage(AvoTalkMessage source)
    {
        if (source == null)
        {
            throw new ArgumentNullException("source");
        }

        this.header = source.Header;
        // The packet array is shared with the source, not copied.
        this.packet = source.packet;
        this.valid = source.valid;
    }

	public virtual bool IsValid()
	{
		string protocol;
		// Protocol is 20 characters on the wire, but only the first seven are compared, so
		// trailing padding does not matter.
		protocol = new string(Header.Protocol).Substring(0,7);
		if("AvoTalk".Equals(protocol)) {
			if(2 == Header.Version) {
				return true;
			}
		}

		return false;
	}

    /// <summary>
    /// checks whether the package was received in full or not.  This can come into play with packages with a high payload.
    /// </summary>
    /// <returns>True if the packet has been recieved in full;  false if not</returns>
	public virtual bool IsComplete()
	{
		// PacketSize is the full payload the sender announced, and a partly reassembled message
		// holds fewer bytes.
		if(Header.PacketSize == packet.Length) {
			return true;
		}

		return false;
	}

	public virtual void CreatePacket(AvoTalkLib.AvoTalk id, byte[] newPacket)
	{
		if(newPacket == null) throw new ArgumentNullException("newPacket");
			
		// Create a new packet from scratch
		packet = new byte[newPacket.Length];
					
		using(BinaryReader source = new BinaryReader(new MemoryStream(newPacket))) {
			source.Read(packet, 0, (int)(newPacket.Length));		// Read in the packet data
			source.Close();
		}

		// update the header
		header.PacketId = id;
		header.PacketSize = (uint)newPacket.Length;

	}

    /// <summary>
    /// Used with collection messages that require a larger packet size than available in a UDP packet, this will manage that by combining multiple
    /// packets and then sending out the combind payload
    /// </summary>
    /// <param name="extraData">The byte[] of data to be appended to the existin packet's payload</param>
    /// <param name="extraDataSize">The size of the data stream to be appended</param>
    /// <param name="noResize">Whether you want to resize the packet with this call;  if false, the headers will be updated</param>
	public virtual void ExtendPacket(byte[] extraData, int extraDataSize, bool noResize)
	{
		byte[] combinedPacket = new byte[packet.Length + extraDataSize];

		using(BinaryReader source = new BinaryReader(new MemoryStream(packet))) {
			source.Read(combinedPacket, 0, packet.Length);		// Read in the packet data
		}

		using(BinaryReader source = new BinaryReader(new MemoryStream(extraData))) {
			source.Read(combinedPacket, packet.Length, extraDataSize);		// Read in the packet data
			source.Close();
		}

		packet = combinedPacket;

		// Adjust the header accordingly
		if(noResize == false) {
			// With noResize false the header grows with the payload, which suits local messages
			// built up piecemeal.
			header.PacketSize = Header.PacketSize+(uint)extraDataSize;
		}

	}

	public virtual byte[] PacketData {
		get {
			return(packet);
		}
	}
}

public class AvoTalkMessageEx : AvoTalkMessage
{
    string ipAddress;
    public string IPAddress
    {
        get { return ipAddress; }
        set { ipAddress = value; }
    }

    private DeviceId toDevice;
    public DeviceId ToDevice
    {
        get { return toDevice; }
        set { toDevice = value; }
    }

    public AvoTalkMessageEx(AvoTalkMessageEx source)
        : base(source)
    {
        if (source == null)
        {
            throw new ArgumentNullException("source");
        }

        this.IPAddress = source.IPAddress;
        this.ToDevice = source.ToDevice;
    }

    public AvoTalkMessageEx(AvoTalkMessage source)
        : base(source)
    {

    }
}

public class AvoTalkCollectionMessage : AvoTalkMessageEx
{
    List<byte[]> subPackets = new List<byte[]>();
    byte[] collectionHeader = new byte[0];
    int subPacketSize = 0;
    protected bool complete = true;
    public int SubPacketCount
    {
        get { return subPackets.Count; }
    }

    public int SubPacketSize
    {
        get
        {
            return subPacketSize;
        }
    }

    public AvoTalkCollectionMessage(AvoTalkMessageEx baseMessage)
        : base(baseMessage)
    {
    }

    public AvoTalkCollectionMessage(AvoTalkMessage baseMessage)
        : base(baseMessage)
    {
    }

    public override int GetHashCode()
    {
        throw new Exception("The method or operation is not implemented.");
    }

    public static AvoTalkCollectionMessage ConvertToCollectionMessage(AvoTalkMessageEx message)
    {
        if (!isCollectionMessageType(message))
        {
            throw new InvalidOperationException("The provided message is not of a type that includes a Packet Collection");
        }
        
        AvoTalkCollectionMessage collectionMessage = new AvoTalkCollectionMessage(message);

        using (BinaryReader packetReader = new BinaryReader(new MemoryStream(message.PacketData)))
        {
            // Reads outside the try pass EndOfStreamException to the caller. Only a short
            // subpacket list marks the message incomplete.
            uint collectionHeaderSize = packetReader.ReadUInt32();
            // Checking against the remaining bytes turns a size that overruns the payload into
            // EndOfStreamException instead of a short ReadBytes result.
            if (collectionHeaderSize > remainingBytes(packetReader))
            {
                throw new EndOfStreamException();
            }
            collectionMessage.AddCollectionHeader(packetReader.ReadBytes((int)collectionHeaderSize));

            int subPacketCount = (int)packetReader.ReadUInt32();
            uint subPacketFixedSize = packetReader.ReadUInt32();

            try
            {
                for (int i = 0; i < subPacketCount; i++)
                {
                    uint subPacketSize;
                    if (subPacketFixedSize == 0)
                    {
                        subPacketSize = packetReader.ReadUInt32();
                    }
                    else
                    {
                        subPacketSize = subPacketFixedSize;
                    }
                    if (subPacketSize > remainingBytes(packetReader))
                    {
                        throw new EndOfStreamException();
                    }
                    byte[] subPacketData = packetReader.ReadBytes((int)subPacketSize);

                    collectionMessage.AddSubPacket(subPacketData);
                }
            }
            catch (EndOfStreamException)
            {
                // An incomplete collection reports false from both IsComplete and IsValid, and
                // keeps the subpackets read so far.
                collectionMessage.complete = false;
            }

            packetReader.Close();
        }

        return collectionMessage;
    }

    static long remainingBytes(BinaryReader reader)
    {
        return reader.BaseStream.Length - reader.BaseStream.Position;
    }

    static bool isCollectionMessageType(AvoTalkMessageEx message)
    {
        switch (message.PacketId)
        {
            case AvoTalkLib.AvoTalk.FixtureIds:
            case AvoTalkLib.AvoTalk.Playbacks:
            case AvoTalkLib.AvoTalk.RequestPlaybackProperties:
            case AvoTalkLib.AvoTalk.PlaybackProperties:
            case AvoTalkLib.AvoTalk.RequestPlaybackPropertyValue:
            case AvoTalkLib.AvoTalk.PlaybackPropertyValue:
            case AvoTalkLib.AvoTalk.SetPlaybackPropertyValue:
            case AvoTalkLib.AvoTalk.FirePlayback:
            case AvoTalkLib.AvoTalk.KillPlayback:
            case AvoTalkLib.AvoTalk.Fixtures:
            case AvoTalkLib.AvoTalk.RequestFixtureProperties:
            case AvoTalkLib.AvoTalk.FixtureProperties:
            case AvoTalkLib.AvoTalk.RequestFixturePropertyValue:
            case AvoTalkLib.AvoTalk.FixturePropertyValue:
            case AvoTalkLib.AvoTalk.SetFixturePropertyValue:
                return true;
            default:
                return false;
        }
    }


    public override bool IsValid()
    {
        string protocol;
        protocol = new string(Header.Protocol).Substring(0, 7);
        if ("AvoTalk".Equals(protocol))
        {
            if (2 == Header.Version)
            {
                // A collection is valid only when its subpackets were fully parsed.
                return this.complete;
            }
        }

        return false;
    }

    public override bool IsComplete()
    {
        return this.complete;
    }

    /// <summary>
    /// Used to add the collection header to the collection message
    /// </summary>
    /// <param name="data">A MemoryStream of the colleciton header data</param>
    public virtual void AddCollectionHeader(MemoryStream data)
    {
        this.AddCollectionHeader(data.ToArray());
    }

    /// <summary>
    /// Used to the collection header to the collection message
    /// </summary>
    /// <param name="data">An array of bytes for the collection header data</param>
    public virtual void AddCollectionHeader(byte[] data)
    {
        this.collectionHeader = (byte[])data.Clone();
        this.CalculatePacketSize();
    }

    /// <summary>
    /// Used to add a subpacket to the collection message
    /// </summary>
    /// <param name="data">A MemoryStream with the subpackets payload</param>
    public virtual void AddSubPacket(MemoryStream data)
    {
        this.AddSubPacket(data.ToArray());
    }

    /// <summary>
    /// Used to add a subpacket to the collection message
    /// </summary>
    /// <param name="data">An array of bytes with the subpackets payload</param>
    public virtual void AddSubPacket(byte[] data)
    {
        // If this is the first object we're adding to the collection, we'll use it as the "sample" size for the rest
        if (subPackets.Count == 0)
        {
            subPacketSize = data.Length;
        }

        // if it's not the same size as this samples, we set it to zero to make it deliberately out of step
        if (data.Length != subPacketSize)
        {
            subPacketSize = 0;
        }

        subPackets.Add(data);
        this.CalculatePacketSize();
    }

    private void CalculatePacketSize()
    {
        // The 12 bytes are the three uint fields: collection header length, subpacket count and
        // fixed subpacket size. E.g. a 4-byte collection header with three 10-byte subpackets
        // gives 12 + 4 + 30 = 46. With subpackets of 10 and 6 bytes the fixed size is 0 and each
        // carries a 4-byte length, giving 12 + 4 + 14 + 10 = 40.
        int newPacketSize = 12; // the headers on the collection packet.
        newPacketSize += this.collectionHeader.Length;
        
        if (subPacketSize == 0)
        {
            foreach (byte[] subPacket in subPackets)
            {
                newPacketSize += 4; // size dword
                newPacketSize += subPacket.Length;
            }
        }
        else
        {
            newPacketSize += subPacketSize * subPackets.Count;
        }
        // Keeping PacketSize in step with PacketData lets the send buffer, sized from the header,
        // hold the rebuilt payload.
        this.header.PacketSize = (uint)newPacketSize;
    }

    public override byte[] PacketData
    {
        get
        {
            // This is built afresh on every read from collectionHeader and subPackets, in the
            // layout ConvertToCollectionMessage parses.
            BinaryWriter packetWriter = new BinaryWriter(new MemoryStream());

            packetWriter.Write((uint)collectionHeader.Length);
            packetWriter.Write(collectionHeader);

            packetWriter.Write((uint)subPackets.Count);
            packetWriter.Write((uint)subPacketSize);

            foreach (byte[] subPacket in subPackets)
            {
                // With a fixed size of 0 every subpacket carries its own uint length. Otherwise
                // the shared size in the preamble applies.
                if (subPacketSize == 0)
                {
                    packetWriter.Write((uint)subPacket.Length);
                }

                packetWriter.Write(subPacket);
            }

            return ((MemoryStream)packetWriter.BaseStream).ToArray();
        }
    }

    public override void CreatePacket(AvoTalkLib.AvoTalk id, byte[] newPacket)
    {
        if (newPacket != null)
        {
            throw new System.ArgumentException("You may only add data to a collection message through AddCollectionHeader and AddSubPacket. newPacket must be null!");
        }
        header.PacketId = id;
        // 12 is the size of an empty collection: zero-length header, zero subpackets, zero fixed
        // size.
        header.PacketSize = 12;

    }

    public override void ExtendPacket(byte[] extraData, int extraDataSize, bool noResize)
    {
        throw new NotSupportedException("You can not extend a packet collection!");
    }
}
////////////////////////////////////////////////////////////////////////////////////////////////////////////
//                                                                                                        //
//                                           Device/FixtureId                                             //
//                                                                                                        //
////////////////////////////////////////////////////////////////////////////////////////////////////////////

class UdpClientEx : UdpClient
{
    public UdpClientEx(int port, bool reuseAddress, bool multicastLoopback)
    {
        // Address options only take effect before Bind, which is why the socket is bound here
        // rather than by a base constructor that takes a port.
        this.ExclusiveAddressUse = false;
        this.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, reuseAddress);
        this.MulticastLoopback = multicastLoopback;
        this.Client.Bind(new IPEndPoint(IPAddress.Any, port));
    }
}


public class DeviceId
{
    static DeviceId _localId = null;

    public static DeviceId Broadcast
    {
        get
        {
            return new DeviceId("BR:FFFFFF");
        }
    }

    public static DeviceId Multicast
    {
        get
        {
            return new DeviceId("BR:000001");
        }
    }

    public static DeviceId LocalId
    {
        get
        {
            if(_localId == null)
            {
                throw(new ApplicationException("This property requires a valid DeviceId.\n\nThis must be set by calling GenerateLocalId(string manufacturerId, byte productId)"));
            }

            return _localId;
        }
    }

    public static void GenerateLocalId(string manufacturerId, byte productId)
    {
        // This runs once; later calls return at once without checking their arguments.
        if(_localId != null)
        {
            return;
        }
            
        if (manufacturerId.Length != 2)
        {
            throw new ArgumentOutOfRangeException("manufacturerId", "The ManufacturerId must be exactly 16bits in length");
        }

        string processorID = null;

        try
        {
            WqlObjectQuery topDevice = new WqlObjectQuery("SELECT * FROM Win32_Processor");
            ManagementObjectSearcher searchTopDevices = new ManagementObjectSearcher(topDevice);

            foreach (ManagementObject process in searchTopDevices.Get())
            {
                processorID = (string)process["ProcessorId"];
                break;
            }
        }
        catch (NotImplementedException)
        {
            // No WMI on this host (Mono): the same ProcessorId, read from this machine
            processorID = Weltezo.Stubs.Windows.Win32Processor.ProcessorId;
        }

        // The id text is the two manufacturer characters, productId in decimal, then ProcessorId
        // characters 0, 3, 6, 9, 12 and 15, so ProcessorId needs at least 16 characters.
        char[] processIDChars = processorID.ToCharArray();
        processorID = "";
        for (int i = 0; i < 16; i += 3)
        {
            processorID += processIDChars[i];
        }

        // The parser skips index 2 and reads the rest as hex, so with a one-digit productId the
        // six ProcessorId characters form the device number. These characters must be hex digits
        // or Convert throws FormatException.
        _localId = new DeviceId(manufacturerId + productId + processorID);
    }

    ushort manufacturerId;
    uint   id;
    internal static System.Globalization.CultureInfo format = new System.Globalization.CultureInfo("en-GB");

    public ushort Manufacturer
    {
        get
        {
            return(manufacturerId);
        }

        set
        {
            this.manufacturerId = value;
        }
    }

    public uint Device
    {
        get
        {
            return(id);
        }

        set
        {
            this.id = value;
        }
    }

    public DeviceId()
    {

    }

    public DeviceId(DeviceId source)
    {
        if(source == null)
        {
            throw new ArgumentNullException("source");
        }

        this.Manufacturer   = source.Manufacturer;
        this.Device         = source.Device;
    }

    public DeviceId(ushort manufacturer, uint device)
    {
        this.Manufacturer   = manufacturer;
        this.Device         = device;
    }

    public DeviceId(string id)
    {
        if(id == null)
        {
            throw new ArgumentNullException("id");
        }

        // convert it back to numbers;
        char[] temp         = id.Substring(0,2).ToCharArray();
        this.Manufacturer   = Convert.ToUInt16(temp[0] * 256 + temp[1]);
        this.Device         = Convert.ToUInt32("0x" + id.Substring(3, id.Length-3), 16);
    }

    public override string ToString()
	{
		string idString;

        char m1 = Convert.ToChar(this.Manufacturer / 256);
        // {0:x6} pads to at least six hex digits, and the en-GB upper-casing fixes the letters, so
        // the result parses back through the string constructor. Device dictionary keys rely on
        // this round trip.
        idString = m1.ToString() + Convert.ToChar(this.Manufacturer % 256).ToString() + ":" + String.Format("{0:x6}", this.Device).ToUpper(format);

		return idString;
	}

    /// <summary>
    /// This throws on null instead of returning false.
    /// </summary>
    public bool Equals(DeviceId other)
    {
        if(other == null)
        {
            throw new ArgumentNullException("other");
        }

        if(this.Manufacturer == other.Manufacturer && this.Device == other.Device)
        {
            return true;
        }
        return false;
    }
}

public class FixtureId : DeviceId
{
    private ushort _fixture;

    public FixtureId()
    {
    }

    public FixtureId(ushort manufacturer, uint device, ushort fixture)
        : base(manufacturer, device)
    {
        _fixture = fixture;
    }

    public FixtureId(DeviceId deviceID, ushort fixture)
        : base(deviceID)
    {
        _fixture = fixture;
    }

    public ushort Fixture
    {
        get
        {
            return _fixture;
        }

        set
        {
            _fixture = value;
        }
    }

    public FixtureId(string id)
    {
        if(id == null)
        {
            throw new ArgumentNullException("id");
        }

        // Convert it back to numbers;
        this.Manufacturer   = Convert.ToUInt16(id.Substring(0, 2), DeviceId.format);
        this.Device         = Convert.ToUInt32(id.Substring(2, 8), DeviceId.format);
        this._fixture       = Convert.ToUInt16(id.Substring(10, 4), DeviceId.format);
    }

    /// <summary>
    /// new hides the base method, so a FixtureId held as DeviceId or object still formats through
    /// DeviceId.ToString.
    /// </summary>
    public new string ToString()
    {
        // There is no padding or separator between the three numbers.
        string idString = Convert.ToString(this.Manufacturer, DeviceId.format)  + Convert.ToString(this.Device, DeviceId.format) + Convert.ToString(this._fixture, DeviceId.format);
        return idString;
    }

    public bool Equals(FixtureId other)
    {
        if (other == null)
        {
            throw new ArgumentNullException("other");
        }

        if (this.Manufacturer == other.Manufacturer && this.Device == other.Device &&
            this._fixture == other._fixture)
        {
            return true;
        }
        return false;
    }
}

////////////////////////////////////////////////////////////////////////////////////////////////////////////
//                                                                                                        //
//                                           Device Information                                           //
//                                                                                                        //
////////////////////////////////////////////////////////////////////////////////////////////////////////////

public class AvoTalkDevice
{
    DeviceId            id = null;
    string              name;
    string              product;
    string              manufacturer;
    AvoTalkLib.AvoTalkType     type;
    UInt16              listeningPort;
    byte                _supportsMulticast;

    internal object     CriticalLock = "Locking Object";

    public DeviceId Id
    {
        get
        {
            return id;
        }

        set
        {
            this.id = value;
        }
    }

    public string Name
    {
        get
        {
            return name;
        }

        set
        {
            if(value == null)
            {
                throw new ArgumentNullException("value");
            }
            // NUL characters are trimmed from both ends, which drops fixed-width padding from
            // received strings.
            this.name = value.Trim(new System.Char[] {(char)0});
        }
    }

    public string Product
    {
        get
        {
            return product;
        }
        set
        {
            if(value == null)
            {
                throw new ArgumentNullException("value");
            }
            this.product = value.Trim(new System.Char[] { (char)0 });
        }
    }

    public string Manufacturer
    {
        get
        {
            return manufacturer;
        }
        set
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            this.manufacturer = value.Trim(new System.Char[] { (char)0 });
        }
    }

    public AvoTalkLib.AvoTalkType Type
    {
        get
        {
            return type;
        }
        set
        {
            this.type = value;
        }
    }

    public UInt16 ListeningPort
    {
        get
        {
            return listeningPort;
        }
        set
        {
            this.listeningPort = value;
        }
    }

    public bool SupportsMulticast
    {
        get { return (_supportsMulticast != 0); }
        set { _supportsMulticast = value ? (byte)1 : (byte)0; }
    }

    internal AvoTalkDevice()
    {
        Id = new DeviceId();
        Type = AvoTalkLib.AvoTalkType.Misc;
    }

    internal bool ProcessMessage(AvoTalkMessageEx deviceInfo)
    {
        lock(CriticalLock)
        {
            SDeviceInfo infoMessage = new SDeviceInfo();
		
		    // DeviceInfo and PollDeviceInfo share one payload: three AvoTalk strings, a uint16
		    // type, a uint16 port and one multicast flag byte.
		    if(deviceInfo.PacketId == AvoTalkLib.AvoTalk.DeviceInfo || deviceInfo.PacketId == AvoTalkLib.AvoTalk.PollDeviceInfo)
		    {
			    using(BinaryReader source = new BinaryReader(new MemoryStream(deviceInfo.PacketData)))
			    {
		            try
		            {
				        infoMessage.Manufacturer	= AvoUniPC.SAvoTString.ReadAvoTalkString(source);
				        infoMessage.ProductName		= AvoUniPC.SAvoTString.ReadAvoTalkString(source);
				        infoMessage.Name			= AvoUniPC.SAvoTString.ReadAvoTalkString(source);
				        infoMessage.DeviceType		= (AvoTalkLib.AvoTalkType)(source.ReadUInt16());
				        infoMessage.ListeningPort	= source.ReadUInt16();
                        // This is read straight into the field, so a message cut short before it
                        // leaves the earlier value.
                        _supportsMulticast          = source.ReadByte();
		                }
		                catch (EndOfStreamException)
		                {
		                    // This is not an issue, some versions of the Unite & Plugin do not write data that is assumed to have initial values of 0/false
		                }
		                catch (Exception)
		                {
		                    // Any other read failure rejects the message before any property
		                    // changes.
		                    return false;
		                }
	                }
	    
	                Id                  = deviceInfo.DeviceId;
	                Manufacturer        = new string(infoMessage.Manufacturer.StringValue);
	                Product             = new string(infoMessage.ProductName.StringValue);
		            Name                = new string(infoMessage.Name.StringValue);
		            Type				= infoMessage.DeviceType;
		            ListeningPort		= infoMessage.ListeningPort;
		    }
		    else
		    {
                return false;
		    }
		    return true;
        }
    }

    internal AvoTalkMessage CreateMessage()
    {
        AvoTalkMessage message = new AvoTalkMessage();

        SDeviceInfo infoMessage;
        infoMessage                        = new SDeviceInfo();
        infoMessage.Manufacturer            = new AvoUniPC.SAvoTString(Manufacturer.ToCharArray());
        infoMessage.ProductName             = new AvoUniPC.SAvoTString(Product.ToCharArray());
        infoMessage.Name                    = new AvoUniPC.SAvoTString(Name.ToCharArray());
        infoMessage.DeviceType              = Type;
        // This advertises the AvoTalkTCPPort constant, not the ListeningPort stored on this
        // object.
        infoMessage.ListeningPort           = AvoTalkLib.AvoTalkTCPPort;
        infoMessage.SupportsMulticast       = (_supportsMulticast != 0);

        message.CreatePacket(AvoTalkLib.AvoTalk.DeviceInfo, infoMessage.ToByteArray());

        return(message);

    }
}


////////////////////////////////////////////////////////////////////////////////////////////////////////////
//                                                                                                        //
//                                           AvoTalkDeviceCollection                                      //
//                                                                                                        //
////////////////////////////////////////////////////////////////////////////////////////////////////////////

public class AvoTalkDeviceCollection
{
    System.Collections.Generic.Dictionary<string, AvoTalkDevice> Devices = new Dictionary<string,AvoTalkDevice>();
    public object criticalLock = "Locking Object";
    System.Threading.Mutex socketCritical = new System.Threading.Mutex();       // The socket objec is shared twixt two threads


    public AvoTalkDeviceCollection()
    {
        // Add broadcast device - always at the top of the list
        AvoTalkDeviceEx broadcast       = new AvoTalkDeviceEx();
        broadcast.Id = new DeviceId("BR:FFFFFF");
        broadcast.SetIPAddress(IPAddress.Broadcast.ToString());
        // Keys are DeviceId.ToString(), so lookups by DeviceId work only through that string form.
        Devices.Add(broadcast.Id.ToString(), broadcast);

        // Add multicast device - always at the top of the list
        AvoTalkDeviceEx multicast       = new AvoTalkDeviceEx();
        multicast.Id = new DeviceId("BR:000001");
        multicast.SetIPAddress("231.240.240.1");
        Devices.Add(multicast.Id.ToString(), multicast);
    }

    ~AvoTalkDeviceCollection()
    {

        this.RemoveAll();
    }

    public void RemoveAll()
    {

        lock(criticalLock)
        {
            // The mutex is taken inside the lock, so sockets are detached only while no other
            // mutex holder is using them.
            socketCritical.WaitOne();

            // Every entry is an AvoTalkDeviceEx, so the cast holds. The broadcast and multicast
            // entries are removed too.
            foreach(KeyValuePair<string, AvoTalkDevice> Device in Devices)
            {
                ((AvoTalkDeviceEx)Device.Value).SetSocket(null);
            }

            Devices.Clear();
            socketCritical.ReleaseMutex();

        }

    }
    public bool AddDevice(AvoTalkMessageEx DeviceInfo)
    {
        lock(criticalLock)
        {
            bool retVal = true;
            AvoTalkDeviceEx newDevice;

            // Check that we have a right packet
            if(DeviceInfo.PacketId == AvoTalkLib.AvoTalk.DeviceInfo || DeviceInfo.PacketId == AvoTalkLib.AvoTalk.PollDeviceInfo)
            {
                // Check that this device does not already exist
                if(GetDevice(DeviceInfo.DeviceId) == null)
                {
                    // Create the new device
                    newDevice = new AvoTalkDeviceEx();

                    // Fill in the device object
                    if(newDevice.ProcessMessage(DeviceInfo))
                    {
                        // Make sure we have the IP address of the device
                        newDevice.SetIPAddress(DeviceInfo.IPAddress);

                        // Add this device to the list
                        Devices.Add(newDevice.Id.ToString(), newDevice);
                    }
                    else
                    {
                        // Message was not a valid device info
                        retVal = false;
                    }
                }
                else {
                    // Device already exists
                    retVal = false;
                }
            }
            else {
                // Invaild packer type
                retVal = false;
            }

            return(retVal);
        }
    }
    public void Remove(DeviceId id)
    {
        AvoTalkDeviceEx  device = null;

        lock(criticalLock)
        {
            socketCritical.WaitOne();

            if (Devices.ContainsKey(id.ToString()))
            {
                device = (AvoTalkDeviceEx)Devices[id.ToString()];

                // We're about to nuke this device, make sure we're not about to use it elsewhere
                device.SetSocket(null);
                Devices.Remove(id.ToString());
            }

            socketCritical.ReleaseMutex();

        }
    }
    public int GetCount()
    {
        // This reads the count without taking criticalLock.
        return Devices.Count;
    }
    public AvoTalkDeviceEx GetDevice(DeviceId id)
    {
        lock(criticalLock)
        {
            if (Devices.ContainsKey(id.ToString()))
            {
                return ((AvoTalkDeviceEx)(Devices[id.ToString()]));
            }
            return null;
        }
    }
    public AvoTalkDeviceEx GetDevice(int index)
    {
        lock(criticalLock)
        {
            if (index >= 0 && Devices.Count > index)
            {
                IDictionaryEnumerator e = (IDictionaryEnumerator)Devices.GetEnumerator();
                // The index counts steps through the dictionary's enumeration order, so it is a
                // position in that order, not a stable key.
                for (int i = 0; i < index + 1; i++)
                {
                    e.MoveNext();
                }

                return ((AvoTalkDeviceEx)e.Value);
            }
            return null;
        }
    }
    public string GetDeviceName(DeviceId ID)
    {
        lock (criticalLock)
        {
            // GetDevice takes criticalLock again, which is allowed because Monitor locks are
            // re-entrant on the same thread.
            AvoTalkDeviceEx device = this.GetDevice(ID);
            if (device != null)
            {
                return device.Name;
            }
            return "";
        }
    }
    public bool IsTCPEnabled(DeviceId ID)
    {
        lock(criticalLock)
        {
            AvoTalkDeviceEx device = this.GetDevice(ID);
            if (device != null && device.IsTCPEnabled())
            {
                return true;
            }
            return false;
        }
    }
    internal void SetSocket(DeviceId ID, AvoTalkTCPSocket TCPSocket)
    {

        lock(criticalLock)
        {
            AvoTalkDeviceEx device = this.GetDevice(ID);
            if (device != null)
            {
                device.SetSocket(TCPSocket);
            }
        }

    }
    public bool SendMessage(DeviceId ID, AvoTalkMessageEx Message)
    {
        lock(criticalLock)
        {
            AvoTalkDeviceEx device = this.GetDevice(ID);
            AvoTalkTCPSocket socket;

            if (device != null && device.IsTCPEnabled())
            {
                socket = device.GetSocket();
                if (socket.SendMessage(Message))
                {
                    return true;
                }
                return false;
            }
            return false;
        }
    }

    internal void AddTcpSocket(AvoTalkTCPSocket socket, string remoteIP)
    {
        lock (criticalLock)
        {
            IDictionaryEnumerator e = (IDictionaryEnumerator)Devices.GetEnumerator();

            while (e.MoveNext())
            {
                // The first device whose address matches gets the socket. With no match the socket
                // is closed before the exception.
                if (((AvoTalkDeviceEx)e.Value).GetIPAddress().Equals(remoteIP))
                {
                    ((AvoTalkDeviceEx)e.Value).SetSocket(socket);
                    return;
                }
            }

            socket.Close();
            socket = null;

            throw new System.ArgumentException("The specified IP address could not be found");
        }
    }
}

}
