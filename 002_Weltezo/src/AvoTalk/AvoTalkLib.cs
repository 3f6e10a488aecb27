/*
 * Defines the AvoTalk wire vocabulary: network constants, numeric ids for messages and for
 * playback and fixture properties, and small structs that turn payloads into little-endian byte
 * arrays or read them back from a BinaryReader. Text travels as SAvoTString, a four-byte length
 * followed by one byte per character, and the payload structs embed it by copying its ToByteArray
 * output at a computed offset. Request structs fill fixed eight-byte buffers by hand, while the
 * property readers consume their fields in order and then seek to the start position plus the
 * packet size, so the reader ends on the packet boundary whatever the fields consumed.
 * SAvoTalkHeader is the 38-byte prefix written ahead of the payload when a message is sent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Weltezo.AvoTalk
{
    /// <summary>
    /// Acts as a header for the general format of AvoTalk messages
    /// </summary>
    public sealed class AvoTalkLib
    {
        /// <summary>
        /// Private constructor: the class only holds constants, nested types and a static property,
        /// so it cannot be instantiated from outside.
        /// </summary>
        private AvoTalkLib()
        {
        }

        internal const int AvoTalkUdpPort = 4423;
        /// <summary>
        /// Port the multicast socket binds to and addresses its sends to.
        /// </summary>
        internal const int AvoTalkMulticastPort = 4424;

        /// <summary>
        /// Group the multicast socket joins and sends to; it is parsed with IPAddress.Parse at each
        /// use.
        /// </summary>
        internal const string AvoTalkMulticastGroup = "231.240.240.1";

        internal const string ProtocolName      = "AvoTalk";  // Protocol description    
        internal const ushort ProtocolVersion   = 2;
        internal const string AvoTalkBroadcastDevice = "BR:FFFFFF";
        internal const string AvoTalkMulticastDevice = "BR:000001";
        /// <summary>
        /// Size of the receive buffer allocated for each datagram in
        /// AvoTalkMulticastSocket.OnReceive.
        /// </summary>
        internal const int MaxUdpPacketSize = 64500;
    /// <summary>
    /// Passed to JoinMulticastGroup as the time-to-live for datagrams sent to the group.
    /// </summary>
    internal const int AvoTalkMulticastTTL = 50;

        /// <summary>
        /// Header ahead of an AvoTalk payload; ToByteArray lays it out as protocol 0–19, version
        /// 20–21, manufacturer 22–23, device 24–27, message index 28–29, packet id 30–31, packet
        /// index 32–33 and packet size 34–37.
        /// </summary>
        internal struct SAvoTalkHeader
        {
            /// <summary>
            /// Each character is truncated to its low byte when serialized; characters past the
            /// 20th are overwritten by the later fields, more than 38 throw
            /// IndexOutOfRangeException, and a null array throws in ToByteArray.
            /// </summary>
            private char[] protocol;     // Protocol name
            private ushort version;       // Version number
            private ushort manufacturerId;// Manufacturer ID
            private uint deviceId;        // Device ID   
            /// <summary>
            /// Shared by all packets of one message; the multicast receiver only appends a packet
            /// whose message index matches the pending one.
            /// </summary>
            private ushort msgIndex;      // Message index
            /// <summary>
            /// Serialized as only its low two bytes, which holds because every AvoTalk value is
            /// below 65536.
            /// </summary>
            private AvoTalk packetId;
            /// <summary>
            /// Position of the packet within its message; the receiver treats 1 as the start of a
            /// new message and expects each later one to be the previous plus one.
            /// </summary>
            private ushort packetIndex;   // Package index
            private uint packetSize;      // Package size

            internal char[] Protocol
            {
                get { return protocol; }
                set { protocol = value; }
            }
            internal ushort Version
            {
                get { return version; }
                set { version = value; }
            }

            internal ushort ManufacturerId
            {
                get { return manufacturerId; }
                set { manufacturerId = value; }
            }
            
            internal uint DeviceId
            {
                get { return deviceId; }
                set { deviceId = value; }
            }

            internal ushort MsgIndex
            {
                get { return msgIndex; }
                set { msgIndex = value; }
            }
            internal AvoTalk PacketId
            {
                get { return packetId; }
                set { packetId = value; }
            }
            internal ushort PacketIndex
            {
                get { return packetIndex; }
                set { packetIndex = value; }
            }
            internal uint PacketSize
            {
                get { return packetSize; }
                set { packetSize = value; }
            }




            /// <summary>
            /// Returns a byte[] representation of this header.
            /// </summary>
            /// <returns></returns>
            internal byte[] ToByteArray()
            {
                // Length is 38, one past the highest offset written below (37).
                byte[] buffer = new byte[Length];

                //zero out the memory
                for (int i = 0; i < buffer.Length; i++)
                    buffer[i] = 0;

                // Protocol characters fill offsets 0 upward before any numeric field is written.
                for (int i = 0; i < Protocol.Length; i++)
                    buffer[i] = (byte)Protocol[i];

                // Version is little-endian: version 2 gives bytes 02 00 at offsets 20 and 21.
                buffer[20] = (byte)Version;
                buffer[21] = (byte)(Version / 0x100);
                
                // ManufacturerId is the only field written high byte first: 0x1234 puts 0x12 at
                // offset 22 and 0x34 at offset 23.
                buffer[23] = (byte)ManufacturerId;
                buffer[22] = (byte)(ManufacturerId / 0x100);

                // Dividing and truncating picks out each byte of the 32-bit id, lowest first:
                // 0x0A0B0C0D becomes 0D 0C 0B 0A at offsets 24 to 27.
                buffer[24] = (byte)(DeviceId);
                buffer[25] = (byte)(DeviceId / (0x100));
                buffer[26] = (byte)(DeviceId / (0x100 * 0x100)) ;
                buffer[27] = (byte)(DeviceId / (0x100 * 0x100 * 0x100));
                
                buffer[28] = (byte)MsgIndex;
                buffer[29] = (byte)(MsgIndex / 0x100);
                // The enum is cast to byte for the low byte and to uint before dividing for the
                // high byte; RequestPlaybacks (201) gives C9 00.
                buffer[30] = (byte)PacketId;
                buffer[31] = (byte)((uint)PacketId / 0x100);
                buffer[32] = (byte)(PacketIndex);
                buffer[33] = (byte)(PacketIndex / 0x100);

                buffer[34] = (byte)(PacketSize);
                buffer[35] = (byte)(PacketSize / (0x100));
                buffer[36] = (byte)(PacketSize / (0x100 * 0x100));
                buffer[37] = (byte)(PacketSize / (0x100 * 0x100 * 0x100));
                
                return buffer;
            }

            /// <summary>
            /// Denotes the amount of bytes of data this structure will serialize into when calling ToByteArray
            /// </summary>
            internal const int Length = 38;
        }

        /// <summary>
        /// The type of Transport that will be used to transmit the message over.
        /// </summary>
        public enum ATTransportType
        {
            None,
            Udp,
            Tcp,
            Multicast
        };
        
        /// <summary>
        /// Numbered explicitly from 1 to 16; SRequestFixturePropertyValue writes the chosen value
        /// as four little-endian bytes.
        /// </summary>
        public enum FixtureProperty
        {
            Handle = 1,
            Legend = 2,
            Manufacturer = 3,
            Name = 4,
            Mode = 5,
            DMXAddress = 6,
            UnitNumber = 7,
            UserNumber = 8,
            IsPendingDimmer = 9,
            DMXChannelCount = 10,
            PearlDeviceReference = 11,
            InProgrammer = 12,
            PanTiltSwapped = 13,
            LegendWithNumer = 14,
            Intensity = 15,
            IsColourMix = 16,
        }

        /// <summary>
        /// Standard (0) is the only group, so SRequestFixtureProperties serializes it as four zero
        /// bytes.
        /// </summary>
        public enum FixturePropertyGroup
        {
            Standard = 0 
        }

        /// <summary>
        /// Chase to Palette take 2 to 4 by implicit increment, then Unfolded jumps to 6, leaving 5
        /// unassigned.
        /// </summary>
        public enum PlaybackType
        {
            Cue = 1,
            Chase,
            CueList,
            Palette,
            Unfolded = 6
        }

        /// <summary>
        /// Attribute takes 1 by implicit increment.
        /// </summary>
        public enum PlaybackPropertyGroup
        {
            Standard = 0,
            Attribute
        }

        /// <summary>
        /// Implicit numbering from Handle = 1 runs to AttributeOverlapSend = 25; 26 and 27 are
        /// unassigned, TimeCode restarts at 28 and the list continues to FadeIntoNextCue = 56.
        /// </summary>
        public enum PlaybackProperty
        {
            Handle = 1,
            Legend,
            StopOnFinalStep,
            CueOverlap,
            XFade,
            Bpm,
            FixtureOverlap,
            Bounce,
            PlayOrder,
            Random,
            SkipFirstFadeTime,
            AttributeOverlapIStart,
            AttributeOverlapIEnd,
            AttributeOverlapPStart,
            AttributeOverlapPEnd,
            AttributeOverlapCStart,
            AttributeOverlapCEnd,
            AttributeOverlapGStart,
            AttributeOverlapGEnd,
            AttributeOverlapBStart,
            AttributeOverlapBEnd,
            AttributeOverlapEStart,
            AttributeOverlapEEnd,
            AttributeOverlapSStart,
            AttributeOverlapSend,
            TimeCode = 28,
            TimeCodeAutoConnect,
            TimeCodeActive,
            IntensityXFade,
            ChaseGlobalLink,
            Loaded,
            OmitAddSwop,
            UserNumber,
            Release,
            ReleaseAttributeMask,
            Active,
            FaderControl,
            IsSharedPalette,
            Level,
            SpeedControlByWheel,
            ControlIsByWheel,
            Time,
            Paused,
            Reversed,
            LiveCue,
            NextCue,
            TempXFade,
            TempBpm,
            GlobalPreload,
            GlobalDelay,
            GlobalFade,
            GlobalFixtureOverlap,
            FadeIntoLiveCue,
            FadeIntoNextCue,
            
            /// <summary>
            /// Cue-level properties form a separate range from 1001 by implicit increment, so
            /// Cue_Legend is 1002 and Cue_IsActive is 1034.
            /// </summary>
            Cue_Mode = 1001,       // How does the cue respond when moving to another cue
            Cue_Legend,           // Cue name
            Cue_CueNumber,       // Cue Number
            Cue_Delay,          // Fade in Delay
            Cue_Fade,         // Fade time in second
            Cue_DelayOut,    // Fade out delay
            Cue_FadeOut,    // Fade out time
            Cue_Notes,     // Special user note associated with the cue

            //Cue Options
            Cue_Link,               // Link options
            Cue_Curve,              // Curve options
            Cue_FixtureOverlap,    // Fixture overlap on cue step
            Cue_TimeCode,         // TimeCode from main playback options

            // This value is only really available in cues
            Cue_FadeShapeSize,      // Fade Shape Size
            Cue_FadeShapeSpeed,     // Fade Shape Speed
            Cue_CueOverlap,

            Cue_RecallMode,        // How to recall this cue, fade or straight
            Cue_FadeOverrideTime,  // Override Fade time
            Cue_DelayOverrideTime,  // Override Delay time
            Cue_FixtureOverlapOverride,  // Fixture overlap on cue step
            Cue_AutoLoad,       // Defines if a cue will always stay loaded
            Cue_PreLoad,        // Defines if a cue should be loaded in advance

            Cue_UseForwardTrackStates,  // Use tracked or merged states.
            Cue_XfadeIntensity,
            Cue_HasFadeEnded,
            Cue_Fixtures,
            Cue_FixtureOrder,
            Cue_XFadeIntensityOverride,
            Cue_OverrideFixtures,
            Cue_TotalCueTime,
            Cue_CuePosition,
            Cue_HighCuePosition,
            Cue_IsPreLoading,
            Cue_PreLoadNextCue,
            Cue_IsActive
        }

        public enum PlaybackPlayOrder
        {
            Forward = 0,
            Reverse,
            Bounce,
            Random
        }

        /// <summary>
        /// NotUsed is 0, so a zero-initialized field of this type reads as NotUsed.
        /// </summary>
        public enum PlaybackGlobalLink
        {
            NotUsed = 0,
            On,
            Off
        }

        public enum PlaybackGlobalPreload
        {
            NotUsed = 0,
            On,
            Off
        }

        /// <summary>
        /// None is 0 and is therefore the default value of a field of this type.
        /// </summary>
        public enum PlaybackFaderControl
        {
            None = 0,
            Kill,
            Manual
        }

        /// <summary>
        /// These are all the messages that may be sent between Pearl and a TalkEnabled Device.
        /// </summary>      
        public enum AvoTalk
        {

            PollDeviceInfo = 1,     // Used to discover AvoTalk enabled devices on the local net.
            DeviceInfo = 2,         // Response to Message 1

            Disconnect = 3,         // End Comms
            Acknowledge = 4,        // Acknowledge partial or complete message packets
            Unsupported = 5,        // Tell the Designate that the sent message is unsupported.
            TextMsg = 6,            // Send an debug message

            RequestDeviceAuthentication = 11,
            DeviceAuthentication = 12,

            // Fixtures
            RequestFixtureCount = 101,
            /// <summary>
            /// Implicit increments continue from 101, so FixtureCount is 102 and FixtureIds is 113.
            /// </summary>
            FixtureCount,
            RequestFixtureInfo,
            FixtureInfo,
            RequestDmx,
            DmxAddress,
            RequestPersonality,
            Personality,
            RequestSwatch,
            Swatch,
            PersonalityChanged,
            RequestFixtureIds,
            FixtureIds,

            // Playbacks
            RequestPlaybacks = 201,
            /// <summary>
            /// Continues from 201 through the playback and fixture-property messages to
            /// SetFixturePropertyValue = 216.
            /// </summary>
            Playbacks,
            RequestPlaybackProperties,
            PlaybackProperties,
            RequestPlaybackPropertyValue,
            PlaybackPropertyValue,
            SetPlaybackPropertyValue,
            FirePlayback,   // Connotates playback manualMove jumpToStep as well as the old fire meaning
            KillPlayback,
            RequestFixtures,
            Fixtures,
            // Fixture Properties
            RequestFixtureProperties,
            FixtureProperties,
            RequestFixturePropertyValue,
            FixturePropertyValue,
            SetFixturePropertyValue,

            //New DMX remote
            SetDmxAddress = 301,

            // Pearl Update Messages
            PanelBackupState = 401,  // Pearl Data Firmware
            /// <summary>
            /// Continues from 401, so PanelUserSetting is 405.
            /// </summary>
            PanelControl,            // Command
            PanelLogFile,            // Debug
            PanelFixtureLib,         // Fixture Library
            PanelUserSetting,        // User Settings File

            //Designate Specific (but can be sent from other devices as well
            FixtureLib = 411,        // Fixture Library
            /// <summary>
            /// Continues from 411 to SwapRole = 417, so the explicit 418 below is also the next
            /// value in sequence.
            /// </summary>
            UserSetting,             // User Setting file
            ShowFile,                // Show File Transfer
            BackupState,             // Backup the state of the console.
            AccessControlMap,        // Access Control Map

            PollConnection,          // Poll a specific device for any information it might want to update us 
            SwapRole,                 // Used when we request a SwapRoles

            Playbacks_Curr_State = 418, // array of Playbacks with live status.

            /// <summary>
            /// The highest id, 501, still fits the header's two-byte packet id field.
            /// </summary>
            RPC_Function = 501

        };

        /// <summary>
        /// SDeviceInfo writes this value as a two-byte ushort.
        /// </summary>
        public enum AvoTalkType
        {
            Misc = 0,
            Console = 1,
            Fixture = 2,
            Remote = 3,
            Hippotizer = 4
        };

        public enum AvoTalkPersType
        {
            D4Xml = 1
        };

        public enum AvoTalkSwatchType
        {
            Jpg = 1
        };

        /// <summary>
        /// Static, so every user in the process shares one TCP port value; it stays 0 until set.
        /// </summary>
        internal static ushort AvoTalkTCPPort
        {
            get { return avoTalkTCPPort; }
            set { avoTalkTCPPort = value; }
        }
        private static ushort avoTalkTCPPort = 0;
    }

    /// <summary>
    /// Eight-byte request: the playback id, then the property group, each as four little-endian
    /// bytes.
    /// </summary>
    public struct SRequestPlaybackProperties
    {
        public const int Length = 8;

        private uint playbackId;
        private AvoTalkLib.PlaybackPropertyGroup propertyGroup;

        public uint PlaybackId
        {
            get { return playbackId; }
            set { playbackId = value; }
        }

        public AvoTalkLib.PlaybackPropertyGroup PropertyGroup
        {
            get { return propertyGroup; }
            set { propertyGroup = value; }
        }

        public byte[] ToByteArray()
        {
            byte[] value = new byte[Length];

            // Playback id 0x00000102 serializes as 02 01 00 00.
            value[0] = (byte)playbackId;
            value[1] = (byte)(playbackId / 0x100);
            value[2] = (byte)(playbackId / (0x100 * 0x100));
            value[3] = (byte)(playbackId / (0x100 * 0x100 * 0x100));
            
            // The enum is widened to four bytes; Attribute (1) gives 01 00 00 00.
            value[4] = (byte)propertyGroup;
            value[5] = (byte)((uint)propertyGroup / 0x100);
            value[6] = (byte)((uint)propertyGroup / (0x100 * 0x100));
            value[7] = (byte)((uint)propertyGroup / (0x100 * 0x100 * 0x100));
            
            return value;
        }
    }

    public struct SPlaybackProperties
    {
        public const int Length = 111;

        private uint playbackId;
        private AvoTalkLib.PlaybackProperty propertyId;
        private SAvoTString name;
        private ushort type;
        private SAvoTString formatString;
        private Byte editAllowed;
       
        public uint PlaybackId
        {
            get { return playbackId; }
            set { playbackId = value; }
        }

        public AvoTalkLib.PlaybackProperty PropertyId
        {
            get { return propertyId; }
            set { propertyId = value; }
        }

        public SAvoTString Name
        {
            get { return name; }
            set { name = value; }
        }

        public ushort Type
        {
            get { return type; }
            set { type = value; }
        }

        public SAvoTString FormatString
        {
            get { return formatString; }
            set { formatString = value; }
        }

        public byte EditAllowed
        {
            get { return editAllowed; }
            set { editAllowed = value; }
        }

        /// <summary>
        /// Reads playback id, property id, name, type, format string and edit flag in order, then
        /// seeks to the start position plus packetSize, so trailing bytes are skipped and an
        /// overlong read is rewound; the stream must support seeking. With a 3-character name and a
        /// 5-character format the fields take 4+4+7+2+9+1 = 27 bytes.
        /// </summary>
        public void PopulateFromBinaryReader(System.IO.BinaryReader reader, int packetSize)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            // Captured before any read so the final seek is measured from this record's start.
            long position = reader.BaseStream.Position;
            playbackId = reader.ReadUInt32();
            // Any 32-bit value is accepted; numbers outside the enum become unnamed values.
            propertyId = (AvoTalkLib.PlaybackProperty)reader.ReadUInt32();
            name = SAvoTString.ReadAvoTalkString(reader);
            type = (ushort)reader.ReadUInt16();
            formatString = SAvoTString.ReadAvoTalkString(reader);
            editAllowed = (byte)reader.ReadByte();
            reader.BaseStream.Position = position + packetSize;
        }

    }

    /// <summary>
    /// Same eight-byte layout as SRequestPlaybackProperties, with the property id in place of the
    /// group.
    /// </summary>
    public struct SRequestPlaybackPropertyValue
    {
        public const int Length = 8;

        private uint playbackId;
        private AvoTalkLib.PlaybackProperty propertyId;
       
        public uint PlaybackId
        {
            get { return playbackId; }
            set { playbackId = value; }
        }

        public AvoTalkLib.PlaybackProperty PropertyId
        {
            get { return propertyId; }
            set { propertyId = value; }
        }

        public byte[] ToByteArray()
        {
            byte[] value = new byte[Length];

            value[0] = (byte)playbackId;
            value[1] = (byte)(playbackId / 0x100);
            value[2] = (byte)(playbackId / (0x100 * 0x100));
            value[3] = (byte)(playbackId / (0x100 * 0x100 * 0x100));
            
            // Cue_Mode (1001 = 0x3E9) serializes as E9 03 00 00.
            value[4] = (byte)propertyId;
            value[5] = (byte)((uint)propertyId / 0x100);
            value[6] = (byte)((uint)propertyId / (0x100 * 0x100));
            value[7] = (byte)((uint)propertyId / (0x100 * 0x100 * 0x100));
            
            return value;
        }

    }

    /// <summary>
    /// Property value payload: 12 fixed bytes (playback id, property id, value size) followed by
    /// the raw value bytes.
    /// </summary>
    public struct SPlaybackPropertyValue
    {
        /// <summary>
        /// Size of the three fixed fields when the value is empty.
        /// </summary>
        public const int LengthWhenNull = 12;

        private uint playbackId;
        private AvoTalkLib.PlaybackProperty propertyId;
        private uint valueSize;
        private byte [] propertyValue;
       
        public uint PlaybackId
        {
            get { return playbackId; }
            set { playbackId = value; }
        }

        public AvoTalkLib.PlaybackProperty PropertyId
        {
            get { return propertyId; }
            set { propertyId = value; }
        }

        public uint ValueSize
        {
            get { return valueSize; }
            set { valueSize = value; }
        }

        public byte [] Value
        {
            get { return propertyValue; }
            set { propertyValue = value; }
        }

        /// <summary>
        /// Total serialized length derived from ValueSize; ValueSize 5 gives 17.
        /// </summary>
        public uint Length
        {
            get { return valueSize + 12; }
        }

        /// <summary>
        /// Decodes every byte of Value as ASCII, so bytes above 0x7F become '?'; a null Value
        /// throws.
        /// </summary>
        public string ValueAsString()
        {
            System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
            return ascii.GetString(propertyValue, 0, propertyValue.Length);
        }

        /// <summary>
        /// Reads both ids and a signed 32-bit size, validates it, reads that many value bytes, then
        /// seeks to start plus packetSize like the other readers.
        /// </summary>
        public void PopulateFromBinaryReader(System.IO.BinaryReader reader, int packetSize)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            long position = reader.BaseStream.Position;
            playbackId = reader.ReadUInt32();
            propertyId = (AvoTalkLib.PlaybackProperty)reader.ReadUInt32();
            int size = reader.ReadInt32();
            // Rejects a negative size and, on seekable streams, one larger than the bytes left;
            // size 10 with 6 bytes remaining throws EndOfStreamException before any buffer is
            // allocated.
            if (size < 0 ||
                (reader.BaseStream.CanSeek && size > reader.BaseStream.Length - reader.BaseStream.Position))
                throw new EndOfStreamException();
            this.ValueSize = (uint)size;
            this.Value = reader.ReadBytes((int)this.ValueSize);
            reader.BaseStream.Position = position + packetSize;
        }

        /// <summary>
        /// Buffer length comes from Value while the size field comes from ValueSize, so the two
        /// must agree for the output to describe itself correctly; a null Value throws.
        /// </summary>
        public byte[] ToByteArray()
        {
            byte [] value = new byte[LengthWhenNull + this.propertyValue.Length];

            value[0] = (byte)playbackId;
            value[1] = (byte)(playbackId / 0x100);
            value[2] = (byte)(playbackId / (0x100 * 0x100));
            value[3] = (byte)(playbackId / (0x100 * 0x100 * 0x100));
            
            value[4] = (byte)propertyId;
            value[5] = (byte)((uint)propertyId / 0x100);
            value[6] = (byte)((uint)propertyId / (0x100 * 0x100));
            value[7] = (byte)((uint)propertyId / (0x100 * 0x100 * 0x100));
            
            value[8] = (byte)valueSize;
            value[9] = (byte)(valueSize / 0x100);
            value[10] = (byte)(valueSize / (0x100 * 0x100));
            value[11] = (byte)(valueSize / (0x100 * 0x100 * 0x100));

            // The value starts right after the fixed fields, at offset 12.
            this.propertyValue.CopyTo(value, LengthWhenNull);
            
            return value;
        }

    }

    public struct SDeviceInfo
    {
        private SAvoTString    manufacturer;         // Manfacturer name
        private SAvoTString    productName;          // Product name
        private SAvoTString    name;                 // Device user name
        private AvoTalkLib.AvoTalkType     deviceType;           // Type of device
        private ushort       listeningPort;        // Port Designate listens on for replies. May not be relevant
        /// <summary>
        /// Stored as a byte so it can be written directly; SupportsMulticast maps it to and from a
        /// bool.
        /// </summary>
        private byte        _supportsMulticast;

        /// <summary>
        /// Gets or sets the manufacturer of this device.
        /// </summary>
        /// <value>The name of the manufacturer.</value>
        public SAvoTString Manufacturer
        {
            get { return manufacturer; }
            set { manufacturer = value; }
        }

        /// <summary>
        /// Gets or sets the Product Name of this device.
        /// </summary>
        /// <value>The name of the Product.</value>
        public SAvoTString ProductName 
        {
            get { return productName; }
            set { productName = value; }
        }
        
        /// <summary>
        /// Gets or sets the User Name of this device
        /// </summary>
        /// <value>The UserName of the device</value>       
        public SAvoTString Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// Gets or sets the type of the device.
        /// </summary>
        /// <value>The type of the device.</value>
        public AvoTalkLib.AvoTalkType DeviceType
        {
            get { return deviceType; }
            set { deviceType = value; }
        }
        public ushort ListeningPort
        {
            get { return listeningPort; }
            set { listeningPort = value; }
        }

        public bool SupportsMulticast
        {
            // Any non-zero byte reads as true; the setter stores only 0 or 1.
            get { return !(_supportsMulticast == 0); }
            set
            {
                if (value)
                    _supportsMulticast = 1;
                else
                    _supportsMulticast = 0;
            }
        }
        
        /// <summary>
        /// Returns a luggage tight byte[] representation of this structure. This is used by Messages to build the 
        /// Payload of the message.
        /// </summary>
        /// <returns></returns>
        public byte[] ToByteArray()
        {
            // BinaryWriter writes integers little-endian, matching the hand-built structs. Strings
            // of 4, 6 and 3 characters give 8+10+7 bytes plus 6 for the three ushorts, 31 in all;
            // an unset string throws in its ToByteArray.
            BinaryWriter bw = new BinaryWriter(new MemoryStream());

            bw.Write(manufacturer.ToByteArray());
            bw.Write(productName.ToByteArray());
            bw.Write(name.ToByteArray());

            //only 2 bytes will be serialized...
            bw.Write((ushort)DeviceType);
            bw.Write((ushort)listeningPort);
            // Written as 01 00 when multicast is supported and 00 00 otherwise.
            bw.Write((ushort)_supportsMulticast);

            // ToArray returns only the bytes written, not the stream's spare capacity.
            return ((MemoryStream)bw.BaseStream).ToArray();      
        }
    }

    public struct SFixtureInfo
    {
        private ushort index;
        private SAvoTString name;
        private ushort dmxChannels;
        private ushort dmxUniverse;
        private ushort dmxAddress;

        public ushort Index
        {
            get { return index; }
            set { index = value; }
        }

        public SAvoTString Name
        {
            get { return name; }
            set { name = value; }
        }

        public ushort DmxChannels
        {
            get { return dmxChannels; }
            set { dmxChannels = value; }
        }

        public ushort DmxUniverse
        {
            get { return dmxUniverse; }
            set { dmxUniverse = value; }
        }

        public ushort DmxAddress
        {
            get { return dmxAddress; }
            set { dmxAddress = value; }
        }

        /// <summary>
        /// Index sits at 0–1, the length-prefixed name from 2, then channels, universe and address
        /// as two little-endian bytes each; a 3-character name gives 15 bytes with channels at
        /// offset 9.
        /// </summary>
        public byte[] ToByteArray()
        {
            byte[] value = new Byte[12 + name.Length];

            value[0] = (byte)index;
            value[1] = (byte)(index / 0x100);
            // The name's own ToByteArray adds 4 length bytes, which is why the following offsets
            // start at 6 + Name.Length.
            this.name.ToByteArray().CopyTo(value, 2);
            value[6 + this.Name.Length] = (byte)this.DmxChannels;
            value[7 + this.Name.Length] = (byte)(this.DmxChannels / 0x100);
            value[8 + this.Name.Length] = (byte)this.dmxUniverse;
            value[9 + this.Name.Length] = (byte)(this.dmxUniverse / 0x100);
            value[10 + this.Name.Length] = (byte)this.dmxAddress;
            value[11 + this.Name.Length] = (byte)(dmxAddress / 0x100);
            return value;
        }


    }

    public struct SPersonality
    {
        private ushort index;
        private ushort persType;
        private SAvoTString personality;

        public ushort Index
        {
            get { return index; }
            set { index = value; }
        }

        public ushort PersType
        {
            get { return persType; }
            set { persType = value; }
        }

        public SAvoTString Personality
        {
            get { return personality; }
            set { personality = value; }
        }

        /// <summary>
        /// Index and type take offsets 0–3 and the length-prefixed personality text fills the rest,
        /// 8 + Length bytes in all.
        /// </summary>
        public byte[] ToByteArray()
        {
            byte[] value = new Byte[8 + personality.Length];

            value[0] = (byte)Index;
            value[1] = (byte)(Index / 0x100);
            value[2] = (byte)PersType;
            value[3] = (byte)(PersType / 0x100);

            this.personality.ToByteArray().CopyTo(value, 4);
            return value;
        }


    }

    public struct SSwatch
    {
        private SAvoTString id;
        private ushort swatchType;
        private uint size;

        public SAvoTString Id
        {
            get { return id; }
            set { id = value; }
        }

        public ushort SwatchType
        {
            get { return swatchType; }
            set { swatchType = value; }
        }

        public uint Size
        {
            get { return size; }
            set { size = value; }
        }

        /// <summary>
        /// Here the id string comes first from offset 0 and the fixed fields follow it; a
        /// 5-character id puts SwatchType at 9–10 and Size at 11–14.
        /// </summary>
        public byte[] ToByteArray()
        {
            byte[] value = new Byte[10 + id.Length];

            this.id.ToByteArray().CopyTo(value, 0);
            value[4 + this.Id.Length] = (byte)this.SwatchType;
            value[5 + this.Id.Length] = (byte)(this.SwatchType / 0x100);
            value[6 + this.Id.Length] = (byte)(this.Size);
            value[7 + this.Id.Length] = (byte)(this.Size / 0x100);
            value[8 + this.Id.Length] = (byte)(this.Size / 0x10000);
            value[9 + this.Id.Length] = (byte)(this.Size / 0x1000000);
            
            return value;
        }


    }

    /// <summary>
    /// Length-prefixed text used by the payload structs; a default instance holds a null array, so
    /// Length and ToByteArray throw until StringValue is set.
    /// </summary>
    public struct SAvoTString
    {
        private char[] stringValue;

        public char[] StringValue
        {
            get { return stringValue; }
            set { stringValue = value; }
        }
        public int Length
        {
            get { return stringValue.Length; }
        }

        public SAvoTString(char[] value)
        {
            stringValue = value;
        }

        /// <summary>
        /// Reads a four-byte length, then that many bytes decoded as ASCII, so bytes above 0x7F
        /// become '?'.
        /// </summary>
        public static SAvoTString ReadAvoTalkString(System.IO.BinaryReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            uint length = (uint)reader.ReadUInt32();
            // A length above int.MaxValue, or beyond the bytes left in a seekable stream, throws
            // EndOfStreamException before ReadBytes allocates; a length of 0 yields an empty
            // string.
            if (length > int.MaxValue ||
                (reader.BaseStream.CanSeek && length > reader.BaseStream.Length - reader.BaseStream.Position))
                throw new EndOfStreamException();
            System.Text.Encoding ascii = System.Text.Encoding.ASCII;
            return new SAvoTString(ascii.GetString(reader.ReadBytes((int)length)).ToCharArray());
        }

        /// <summary>
        /// Writes the character count little-endian, then the low byte of each character: "AB"
        /// becomes 02 00 00 00 41 42.
        /// </summary>
        public byte[] ToByteArray()
        {
            byte[] value = new Byte[4 + this.Length];

            value[0] = (byte)this.Length;
            value[1] = (byte)(this.Length / 0x100);
            value[2] = (byte)(this.Length / 0x10000);
            value[3] = (byte)(this.Length / 0x1000000);
            for (int i = 0; i < Length; i++)
                value[4 + i] = (byte)this.StringValue[i];
            return value;
        }
    }

    /// <summary>
    /// Same eight-byte layout as SRequestPlaybackProperties, keyed by fixture id.
    /// </summary>
    public struct SRequestFixtureProperties
    {
        public const int Length = 8;

        private uint fixtureId;
        private AvoTalkLib.FixturePropertyGroup propertyGroup;

        public uint FixtureId
        {
            get { return fixtureId; }
            set { fixtureId = value; }
        }

        public AvoTalkLib.FixturePropertyGroup PropertyGroup
        {
            get { return propertyGroup; }
            set { propertyGroup = value; }
        }

        public byte[] ToByteArray()
        {
            byte[] value = new byte[Length];

            value[0] = (byte)fixtureId;
            value[1] = (byte)(fixtureId / 0x100);
            value[2] = (byte)(fixtureId / (0x100 * 0x100));
            value[3] = (byte)(fixtureId / (0x100 * 0x100 * 0x100));

            value[4] = (byte)propertyGroup;
            value[5] = (byte)((uint)propertyGroup / 0x100);
            value[6] = (byte)((uint)propertyGroup / (0x100 * 0x100));
            value[7] = (byte)((uint)propertyGroup / (0x100 * 0x100 * 0x100));

            return value;
        }
    }

    public struct SFixtureProperties
    {
        private uint fixtureId;
        private AvoTalkLib.FixtureProperty propertyId;
        private SAvoTString name;
        private ushort type;
        private SAvoTString formatString;
        private Byte editAllowed;

        public uint FixtureId
        {
            get { return fixtureId; }
            set { fixtureId = value; }
        }

        public AvoTalkLib.FixtureProperty PropertyId
        {
            get { return propertyId; }
            set { propertyId = value; }
        }

        public SAvoTString Name
        {
            get { return name; }
            set { name = value; }
        }

        public ushort Type
        {
            get { return type; }
            set { type = value; }
        }

        public SAvoTString FormatString
        {
            get { return formatString; }
            set { formatString = value; }
        }

        public byte EditAllowed
        {
            get { return editAllowed; }
            set { editAllowed = value; }
        }

        /// <summary>
        /// Mirrors SPlaybackProperties.PopulateFromBinaryReader field for field, with a fixture id
        /// and FixtureProperty in place of the playback ones, and ends with the same seek to start
        /// plus packetSize.
        /// </summary>
        public void PopulateFromBinaryReader(System.IO.BinaryReader reader, int packetSize)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            long position = reader.BaseStream.Position;
            fixtureId = reader.ReadUInt32();
            propertyId = (AvoTalkLib.FixtureProperty)reader.ReadUInt32();
            name = SAvoTString.ReadAvoTalkString(reader);
            type = (ushort)reader.ReadUInt16();
            formatString = SAvoTString.ReadAvoTalkString(reader);
            editAllowed = (byte)reader.ReadByte();
            reader.BaseStream.Position = position + packetSize;
        }
    }

    /// <summary>
    /// Fixture counterpart of SRequestPlaybackPropertyValue; Intensity (15) serializes as 0F 00 00
    /// 00 after the fixture id.
    /// </summary>
    public struct SRequestFixturePropertyValue
    {
        public const int Length = 8;

        private uint fixtureId;
        private AvoTalkLib.FixtureProperty propertyId;

        public uint FixtureId
        {
            get { return fixtureId; }
            set { fixtureId = value; }
        }

        public AvoTalkLib.FixtureProperty PropertyId
        {
            get { return propertyId; }
            set { propertyId = value; }
        }

        public byte[] ToByteArray()
        {
            byte[] value = new byte[Length];

            value[0] = (byte)fixtureId;
            value[1] = (byte)(fixtureId / 0x100);
            value[2] = (byte)(fixtureId / (0x100 * 0x100));
            value[3] = (byte)(fixtureId / (0x100 * 0x100 * 0x100));

            value[4] = (byte)propertyId;
            value[5] = (byte)((uint)propertyId / 0x100);
            value[6] = (byte)((uint)propertyId / (0x100 * 0x100));
            value[7] = (byte)((uint)propertyId / (0x100 * 0x100 * 0x100));

            return value;
        }
    }


}
