/*
 * Describes a USB panel that adds two screens, lamps and audio to the fader-and-key panel it
 * extends. The constructor sets the name and the hardware lock. It then creates one message filter
 * per feature and registers the screen and audio filters against the panel commands they answer.
 * The other members return fixed values for this panel's endpoints and chip configuration, or pass
 * screen, lamp and audio calls straight to the matching filter.
 */
using System.Drawing.Imaging;
using System.Drawing;
using System.IO;
using System.Collections.Generic;

using Weltezo.Branolia.UsbExpert.Audio;

using Weltezo.UsbExpert.AbstractPanels;
using Weltezo.UsbExpert.MessageFilters;

namespace Weltezo.UsbExpert.Panels
{
    /// <summary>
    /// Class representing the appearance of the arena screens on a USB bus.
    /// </summary>
    internal class ArenaAuxiliaryPanelUsb : FaderKeyPanelUsb, IScreenPanel, ILampControl, IAudioPanel
    {
        /// <summary>
        /// Number of screens passed to the screen filter and walked by RequestVersion.
        /// </summary>
        public const int ScreenCount = 2;

        private ScreenMessageFilter m_Screen;
        private LampMessageFilter m_Lamps;
        private AudioMessageFilter m_Audio;

        public const uint InterfaceNumber = 1u;

        /// <summary>
        /// Constructor for class.
        /// </summary>
        public ArenaAuxiliaryPanelUsb()
        {
            Name = "Arena Aux";
            TriStateLedsEnabled = true;
            // The hardware lock is built from this panel's key values together with PanelPid.
            HardwareLock = new Weltezo.UsbExpert.PanelEncryption.Encryption( new PanelEncryption.Encryption.EncryptionKey( ) {
                x1 = 38	,
				x2 = 17	,
				x3 = 4	,
				x4 = 58	,
				x5 = 12	,
				x6 = 22	,
				x7 = 8	,
				x8 = 51	,
				x9 = 15	,
				x10 = 7	,
				x11 = 39,
				x12 = 44,
				x13 = 20,
				x14 = 43,
				x1B = BITS.BIT5,
				x2B = BITS.BIT6,
				x3B = BITS.BIT7,
				x4B = BITS.BIT7,
				x5B = BITS.BIT0,
				x6B = BITS.BIT0,
				x7B = BITS.BIT7,
				x8B = BITS.BIT1,
				x9B = BITS.BIT7,
				x12B = BITS.BIT2,
				m13 = 122,
				m14 = 183,
				CodeIndex = 4,
                Pid = PanelPid
            } );
            // The screen filter receives this panel's Roles, which already include the Screen and
            // Audio flags, and is registered to handle GetParameters.
            m_Screen = new ScreenMessageFilter( this , Roles , ScreenCount , 192 , 64 );
            RegisterMessageFilter( PanelDefs.PanelCommands.GetParameters , m_Screen );

            m_Lamps = new LampMessageFilter( this );
            m_Audio = new AudioMessageFilter( this );
            // The audio filter is registered for the Audio command, so replies to it reach the
            // audio events below.
            RegisterMessageFilter( PanelDefs.PanelCommands.Audio , m_Audio );
        }

        public const ushort PanelPid = 0x0400;

        #region PanelProperties
        public override int PanelType
        {
            get
            {
                return 172;
            }
        }

        public override int PanelIndex { get { return base.PanelIndex; } }

        public override Weltezo.Branolia.UsbExpert.PanelRoles Roles
        {
            get
            {
                // Extends whatever roles the base panel reports by combining them with the Screen
                // and Audio flags through bitwise OR.
                return base.Roles | Weltezo.Branolia.UsbExpert.PanelRoles.Screen | Weltezo.Branolia.UsbExpert.PanelRoles.Audio;
            }
        }

        public override int InEndpointBulk
        {
            get
            {
                // In USB addressing, bit 7 set means IN, so 0x83 is endpoint 3 in the
                // device-to-host direction.
                return 0x83;
            }
        }

        public override int OutEndpointBulk
        {
            get
            {
                // The same endpoint number 3 with bit 7 clear, so data flows host to device.
                return 0x3;
            }
        }

        protected override void ProcessPollReply( BinaryReader Data )
        {
            // The base class reads its part of the poll reply first, and the bytes read below
            // follow it.
            base.ProcessPollReply( Data );

            try
            {
                // One byte is skipped, and the next one gives the number of CAN bus devices. A
                // reply that ends before these bytes throws EndOfStreamException, which is caught,
                // so CANBusDevices keeps its previous value.
                Data.ReadByte( );
                CANBusDevices = Data.ReadByte( );
            }
            catch ( EndOfStreamException )
            {
                // We have reached the end of the data read . there were no configuration bytes
            }
        }
        #endregion

        #region Chip Config
        public override int ChipConfigurationOffset
        {
            get
            {
                // Offset 0x0C with length 0x10 covers bytes 12 through 27, with 0x0253 reported as
                // their checksum.
                return 0x0C;
            }
        }

        /// <summary>
        /// Length of Chip Configuration Block
        /// </summary>
        public override int ChipConfigurationLength
        {
            get
            {
                return 0x10;
            }
        }

        /// <summary>
        /// Checksum of chip configuration data
        /// </summary>
        public override int ChipConfigurationChecksum
        {
            get
            {
                return 0x0253;
            }
        }
        #endregion

        #region Communication
        public override void RequestVersion()
        {
            base.RequestVersion();
            // After the base version request, each of the ScreenCount screens (0 and 1) is asked
            // for its properties.
            for ( int screen = 0 ; screen < ScreenCount ; screen++ )
            {
                m_Screen.RequestProperties( screen );
            }
        }
        #endregion

        #region IScreenPanel Members
        public void DrawScreen( int screenId , int layerId , byte[] imageBuffer )
        {
        }

        public void DrawScreen( int screenId , int layerId , Bitmap screenImage )
        {
        }

        public void SetContrast( int screenId , float percentageValue )
        {
        }

        public void SetBrightness( int screenId , float percentageValue )
        {
            // Brightness and backlight strobe go to the screen filter unchanged; the screen id is
            // not range-checked here.
            m_Screen.SetBrightness( screenId , percentageValue );
        }

        public void SetBacklightStrobe( int screenId , Weltezo.Branolia.UsbExpert.StrobeStates state )
        {
            m_Screen.SetBacklightStrobe( screenId , state );
        }
        #endregion

        #region IPanelControl Members
        public List<Weltezo.Branolia.UsbExpert.ScreenProperties> CurrentProperties
        {
            get
            {
                // Hands out the list that the screen filter's property returns, without making a
                // copy here.
                return m_Screen.CurrentProperties;
            }
        }

        public void SetLampIntensity( float level )
        {
            // The same level goes to both the screens and the lamps, screens first.
            m_Screen.SetLampIntensity( level );
            m_Lamps.SetLampIntensity( level );
        }
        #endregion

        #region IAudioPanel Members

        /// <summary>
        /// Subscriptions are stored on the audio filter, which raises the event. Removing a handler
        /// needs the same delegate that was added.
        /// </summary>
        public event Weltezo.Branolia.UsbExpert.PanelItemsEventHandler<AudioLevel> NewLevel
        {
            add
            {
                m_Audio.NewLevel += value;
            }
            remove
            {
                m_Audio.NewLevel -= value;
            }
        }


        public event Weltezo.Branolia.UsbExpert.PanelItemsEventHandler<AudioLevel> NewTrigger
        {
            add
            {
                m_Audio.NewTrigger += value;
            }
            remove
            {
                m_Audio.NewTrigger -= value;
            }
        }

        public void StartLevels( float sampleRate )
        {
            // Level reporting, triggers and gain are all forwarded unchanged to the audio filter.
            m_Audio.StartLevels( sampleRate );
        }

        public void StopLevels()
        {
            m_Audio.StopLevels( );
        }

        public void CreateTrigger( byte band , bool auto , float level , float sampleRate )
        {
            m_Audio.CreateTrigger( band , auto , level , sampleRate );
        }

        public void RemoveTrigger( byte band )
        {
            m_Audio.RemoveTrigger( band );
        }

        public void SetGain( bool autoGain , float gain )
        {
            m_Audio.SetGain( autoGain , gain );
        }

        #endregion
    }
}
