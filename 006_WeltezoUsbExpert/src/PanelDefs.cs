using System;
using System.Collections.Generic;
using System.Linq;



namespace Weltezo.UsbExpert
{
	/// <summary>
	/// A class containing enumerations and definitions of Weltezo products.	
	/// </summary>
	public class PanelDefs
	{

		#region Enums

        /// <summary>
        /// Possible discover errors.
        /// </summary>
        public enum DiscoveryErrors
        {
            /// <summary>
            /// Later entries take 1, 2 and 3 from their position after NoError = 0.
            /// </summary>
            NoError = 0,		// No error
			UnableToMute,		// Remote device cannot be muted.
			RanThroughWholeTree,// TUID name space ran out of addresses.
            StuckInBroadcastLoop, // Broadcast loop.
        }

        /// <summary>
        /// Explicit values. Ready = 0 is also the default of an unset field of this type.
        /// </summary>
        public enum DiscoveryStatus
        {
            Ready = 0,
            Error = 1,
            InProgress = 2,
            Complete = 3,
            Warning = 4
        }


		/// <summary>
		/// Represents the types of USB Wing Ids in the product range as reported
		/// in the ID of the Wing;
		/// </summary>
		public enum UsbExpertPids
		{
			/// <summary>
			/// This is the full 16-bit ID a wing reports. PanelTypes holds the separate single-byte
			/// type codes, so the two enums are not interchangeable.
			/// </summary>
			PresetFaderPanel = 0x100,		// Fader Wing
			MemoryFaderPanel = 0x110,		// Auxilliary Wing
			ProgramPanel = 0x120,			// Program Wing
			ScreenPanel = 0x130,			// Screen Wing
			MasterPanel = 0x140,			// Master Wing
            DMXPanel = 0x160,               // Light-Explorer DMX Wing
			/// <summary>
			/// Boot-mode devices have their own IDs, so a wing in boot mode is not matched by its
			/// normal-run ID.
			/// </summary>
			BootPanel = 0x210,			    // Wing in BOOT mode
            ShowSafeScreenPanel = 0x220,    // ShowSafe Screen Wing
            TouchPresetPanel = 0x230,       // Touch Preset Wings
            TouchPlaybackPanel = 0x240,       // Touch Playback Wings
            TouchProgramPanel = 0x250,       // Touch Program Wings
			ExpertTouchWingPanel = 0x260,   // Expert Touch Wing.
            MobilePanel = 0x290,		    // Mobile Wing.
			QuartzPanel = 0x294,      		// Quartz Wing.
			MediaServerController = 0x298,	// Media Server Controller.
            HidBootPanel = 0x2C0,           // Boot mode panel accessed via HIDClass
            SapphireBootPanel = 0x2C1,      // Boot mode Sapphire panel accessed via HIDClass
			SapphireMotorPanel = 0x2A0,		// Sapphire Motor Wing
			SapphireProgramPanel = 0x2B0,   // Sapphire Program Wing
			UpsPanel = 0x2D0,               // Ritron UPS
			SecurityKey = 0x2E0,            // Security key
			OneDmxPanel = 0x2E1,            // One Controller DMX Wing
			SapphireDmxPanel = 0x2F0,		// Sapphire Dmx Wing
            InfinityEdidPanel = 0x300,      // Infinity EDID Monitor Panel
			InfinityDsbPanel = 0x310,       // Infinity IMP DSB Panel
			MobileWing = 0x320,          // Mobile Wing
            TigerIIProgramPanel = 0x330,		// TigerII Wing
            TigerTouchWing = 0x340,         // TigerTouch Wing
		    QuartzAuxiliary = 0x350,        // Quartz Auxiliary
			DCUps = 0x390,                  // Deep Cycle Ritron UPS
			ArenaAuxiliary = 0x400,          // Arena Auxiliary
			TNS = 0x410,                      // Titan Net Switch
			AiQ3 = 0x430						// AiQ3 
		}

		/// <summary>
		/// Represents the types of USB Wing in the product range as reported
		/// in the first byte of the ID of the Wing;
		/// </summary>
		public enum PanelTypes
		{
            /// <summary>
            /// These are single-byte codes, so every value must stay within 0x00 to 0xFF.
            /// </summary>
            PresetFaderPanel = 0x10,		// Fader Wing
			PlaybackPanel      = 0x30,		// Auxilliary Wing
			ProgramPanel     = 0x40,		// Program Wing
			ScreenPanel      = 0x50,		// Screen Wing
			TigerTouchWing   = 0x52,        // Tiger Touch Wing
			MasterPanel      = 0x60,		// Master Wing
            ShowSafeScreen   = 0x70,        // ShowSafe Screen
            TitanNetSwitch   = 0x72,        // Titan Net Switch
			DMXPanel         = 0x80,		// Light-Explorer DMX Wing
			TouchWing        = 0x90,        // Titan Touch Wing
			QuartzPanel      = 0x98,		// Quartz Wing
			QuartzDmxPanel   = 0x99,		// Quartz DMX Wing
			MobilePanel		 = 0xA0,        // Mobile Wing
			MobileDmxPanel	 = 0xA1,		// Mobile DMX wing
			SapphireProgramPanel = 0xA2,    // Sapphire Program wing
			SecurityKeyPanel = 0xA3,        // Security key
			OneDmxPanel = 0xA4,             // One Controller
			SapphireMotorPanel = 0xB0,		// Sapphire Motor Wing
			SapphireSmptePanel = 0xE0,      // Sapphire SMPTE Wing
			SapphireDmxPanel = 0xE8,		// Sapphire Dmx Wing
			UpsPanel = 0xc0,                // An ups wing for Eclipse.
			DCUps = 0xC1,                   // Deep Cycle UPS
			InfinityEdidPanel = 0xAC,       // Infinity EDID Monitor
			InfinityDsbPanel = 0xAE,        // Infinity IMP DSB Panel
			MobileWingPanel = 0xA5,          // Mobile Wing
			TigerIIProgramPanel = 0xAA,     // TigerII Program Wing
			QuartzAuxiliary = 0xA6,         // Quartz Auxiliary
			ArenaAuxiliary = 0xAC,         // Arena Auxiliary
			AiQ3 = 0x73						// AiQ3
		}

		/// <summary>
		/// The reasons the chip has been reset last.
		/// </summary>
		public enum ResetConditions 
		{
			/// <summary>
			/// Values are implicit, from NoReset = 0 to ConfigMismatch = 9. Inserting or reordering
			/// entries changes the numbers decoded from the panel.
			/// </summary>
			NoReset,			// No rest - this is a protocol problem
			PowerOn,			// Power on reset - from power on or from a Boot load operation
			BrownOut,			// Voltage too low reset
			WatchdogReset,		// Watchdog reset occurred	
			SoftReset,			// Controlled reset from program
			ManualReset,		// Manual reset from SW4 in Panel
			LowVoltageDetected,	// Low voltage has been detected
			StackOverflow,		// Stack overrun
			StackUnderflow,		// Stack underrun
			ConfigMismatch		// config fuses have invalid values
        }


		/// <summary>
		/// An enumeration of the commands supported by the USB Bootloader.
		/// </summary>
		public enum BootCommands
		{
			/// <summary>
			/// Bootloader command codes, used instead of PanelCommands while a panel is in boot
			/// mode. Reset is 0xFF, apart from the 0x00 to 0x07 block.
			/// </summary>
			ReadVersion		= 0x00,		// Gets information about the bootloader
			ReadFlash		= 0x01,		// Reads the programming memory
			WriteFlash		= 0x02,		// Writes the programming memory
			EraseFlash		= 0x03,		// Erases the programming memory
			ReadEEData		= 0x04,		// Reads the EEPROM data memory
			WriteEEData		= 0x05,		// Writes the EEPROM data memory
			ReadConfig		= 0x06,		// Reads the Configuration registers
			WriteConfig		= 0x07,		// Writes the Configuration registers
			Reset			= 0xff		// Resets the microcontroller	
		}


		/// <summary>
		/// An enumeration of commands supported by an AV USB panel that is
		/// running the full featured expert software.
		/// </summary>
		public enum PanelCommands
		{
			/// <summary>
			/// Command codes start at 0x30. They are not contiguous, so new codes must avoid every
			/// listed value, not only the highest one.
			/// </summary>
			NormalRun 			= 0x30,	// indicates normal data on EP1 (input from panel to PC)
			GiveRunStatus 		= 0x31,	// asks for a run state packet to be sent from the panel
			GiveProgStatus 		= 0x32,	// asks for a program state packet to be sent from the panel
			KillFader     		= 0x33, // Stop processing faders
			EnableFader   		= 0x34, // Resume processing faders
			KillAllFaders     	= 0x35, // Stop processing all faders
			EnableAllFaders   	= 0x36, // Resume processing all faders
			KillPanel     		= 0x37, // Stop processing panel
			EnablePanel   		= 0x38, // Resume processing panel
			AssignId      		= 0x39, // allocate an id with a serial number
			ExitBoot      		= 0x3A, // force the panel to exit boot mode
			EnterBoot     		= 0x3B, // force the panel to enter boot mode
			ProgramPic    		= 0x3C, // program eeprom / flash with a block containing id/lineAddress + length
			ReadProgram			= 0x3D, // read back the memory
			DeleteId      		= 0x3E, // no serial number matches this id and not used by panel
			SwitchLeds			= 0X3F, // switch LEDs to off, On, medium, etc i.e. single intensity
			FlashLeds     		= 0x40, // set LEDs to flash at a selected rate and intensity
			SetHysteresis 		= 0x45, // set fader hysteresis value
			SetLevelLeds		= 0x4A,	// set LEDs to given level	
			SoftReset			= 0x4B,	// cause panel to reset with a current reset condition equal to soft reset
			GetVersion	   		= 0X4C, // get software version packet
			/// <summary>
			/// Port A and port B use separate codes, 0x4D and 0x5A, so a port is chosen by its
			/// command code rather than a field.
			/// </summary>
			SendDmxA	   		= 0x4D,	// indicates a DMX packet to follow - this to egress port A
			SendDmxB	   		= 0x5A,	// indicates a DMX packet to follow - this to egress port B
			HostRawDmxPacket	= SendDmxA,	// DMX packet whose address counts 513 slots per port
			GetCrypt	   		= 0x4E,	// get the crypt value that the panel wants from the PC
			ScreenCommand   	= 0x4F, // Sets the next item sent to panel to be a gLCD command
			ScreenContrast  	= 0x50, // Sets the contrast of the screen.
			/// <summary>
			/// The scale is inverted: 0 is full brightness and 10 is off.
			/// </summary>
			LampIntensity   	= 0x51, // Sets the panel light intensity 0=full 10=off.
			ScreenBacklight  	= 0x52, // Sets the backlight on or off
			EchoOn   			= 0x53,	// Requests from the panel that it choes back the DMX it receives
			EchoOff 			= 0x54,	// Requests that the panel does not echo back the DMX it receives
			SendMidi 			= 0x55,	// Indicates the following data in directed to the MIDI out port
			Resend				= 0x56,		// Indicates that the PC wants a resend of a partially received packet of a given ID
			ResetInfo			= 0x57,		// Asks whether the panel was reset to boot mode or a Watchdog / Brownout
			Poll     			= 0x58,		// Asks the panel to send back the states of all its devices
			DmxControl   		= 0x59,	// Sets the next item sent to panel to be a DMX control command
			GetParameters		= 0x5B,	// asks for a set of parameters
			BootVersion	   		= 0x5C,	// Request the boot version
			ScreenStrobe   		= 0x5D,	// Sets the LCD screen strobe state.
			ChipRevision		= 0x5E, // Get the chip revision
			ChipConfiguration	= 0x5F, // Get Chip Configuration Data
			SwitchLedLevel		= 0x60, // Sets the selected LED index to intensity
			SerialNumber   		= 0x61,	// Set or get the Serial number.
			MACAddress   		= 0x62,	// Set or get the MAC address.
			FaderLevel	   		= 0x63,	// Sets the fader level and setpoint
			FaderParameter   	= 0x64,	// Sets a fader parameter.
			LedColour   		= 0x65,	// Sets an LED colour
			Error   			= 0x66,	// Error information.
			ValueChanged   		= 0x67,	// Value Changed (Reset) Command.
			UpsBatteryStatus 	= 0x68, // Battery status + main on.
			SetTime 			= 0x69, // Setting the time in the panel.
			EdidData	 		= 0x6B, // EDID status information.
			SetSerialNumber	   	= 0x6C,	// Set the serial number of a panel.
			TemperatureAndFan  	= 0x6D,	// Returns the processor temperature and fan control voltage.
			IPAddress			= 0x6E,	// Returns the IP Address of the panel in a packet
			SetIPAddress		= 0x6F,	// Set the IP Address of the panel
			Control				= 0x70, // Generic Control command.
			DmxPortStatus   	= 0x71, // Reply with port03 status and file name.
			IdentifyDmxPort		= 0x72, // Request identification of DMX port 0 - 3
			RdmEnable			= 0x73, // Turn RDM on or off.
			RdmDiscovery 		= 0x74, // RDM discovery command packet
			RdmDeviceFound		= 0x75, // RDM Device found packet.
			RdmData				= 0x76, // RDM data received.
			RdmError			= 0x77,	// RDM Error command.
			Audio				= 0x79, // Sends the next item to the panel as audio.
			DmxSynchronize 		= 0x80,	// Indicates the following data in synchronize with AC Mains
			DmxError    		= 0x88	// Indicates the following data is an error message for the DMX port. This can
		}								// be used with any of the port sync, RDM or normal DMX commands (0x80 | 0x8a | 0x8b | 0x8C)
		


		/// <summary>
		/// The commands that will be placed in the first byte along with the adrress
		/// of the LED, the sector number and screen number.
		/// </summary>
		public enum ScreenCommands
		{
			WriteImage		    = 0x01,     // Writes data to the next part of the buffer
			SetCursor			= 0x46,     // Moves the cursor to a given location.
            ShowScreen		    = 0x59	    // Copies the screen data to the screen buffer and starts display update immediately
		}

		/// <summary>
		/// Screen buffer addresses for writing to buffer, these are the offsets
		/// to add to index in scutscreen array. AUXSCREEN1 is uses by default.
		/// </summary>
		public enum ScreenBufferAddresses
		{
			/// <summary>
			/// Each screen takes 9600 positions, so Screen3 = 2 x 9600 = 19200. A changed screen
			/// size has to move both later offsets.
			/// </summary>
			Screen1 = 0	,   // Offset to screen 1.
            Screen2 = 9600,	// Offset to screen 2
            Screen3 = 19200	// Offset to screen 3
        }

		/// <summary>
		/// The screen offsets into the scutscreen array. The primary display
		/// uses all of the iNew array.
		/// </summary>
		public enum ScreenBufferIndexs
		{
			Screen1 = 4,				// Start of screen 1 buffer
            Screen2 = 16,	// Start of screen 2 buffer
            Screen3 = 64	// Start of screen 3 buffer
        }

		/// <summary>
		/// The types of strobe that can be set in the tic clock.
		/// </summary>
		public enum ScreenStrobeStates
		{
			/// <summary>
			/// Implicit values 0, 1 and 2. Keep this order.
			/// </summary>
			None,
			StrobeLoHi,
			StrobeHiLo
		}

		/// <summary>
		/// An enumeration of commands supported by the DMX port.
		/// </summary>
		public enum DmxControls
		{
			/// <summary>
			/// Values are implicit, from TxIdle = 0 to RdmMaxResponseWindow = 14. The order must
			/// match the codes the DMX port expects.
			/// </summary>
			TxIdle,	        // Stop the transmission of stored data.
			TxBreak,        // Reload data and transmit. 
			TxAutoRx,       // Load new data and transmit, autoswitch to read.
			Rx,             // Set port to receive mode, stop transmission.
			RxOnOff,        // Toggle receive mode.
			SetBreak,       // Set break time.
			SetMAB,         // Set Mark after break.
			ResendDmx,      // Resend the dmx packet (making sure it isnt too frequent)
			FlushDmxBuffer, // Flush all buffered dmx data.
			RxStatus,       // Get the status of the receiver.
			SetExtraStopBit,// Set an extra stop bit on the end of the packet Transmitted.
			RequestPortState,//Request the state of the DMX port.
			RdmBreak,        // Sets the break time to that needed for RDM.
			RdmTimeout,      // Sets the timeout for the receiver.
			RdmMaxResponseWindow    // Sets the maximum response window for a responding device.
		}

		/// <summary>
		/// Commands for the Edid Module.
		/// </summary>
		public enum EdidCommand
		{
			/// <summary>
			/// Every command here is 0x7F or 0xF9 to 0xFF.
			/// </summary>
			BurnExternal	= 0x7F, // burn external EDID - "live" user flash.
			LoadData		= 0xF9, // Load data into memory from the host.
			ReadExternal    = 0xFA, // read external EDID - "live" user flash
			ReadInternal    = 0xFB, // read internal EDID - "live" internal flash
			ReadTable	    = 0xFC, // read EDID Table.
			BurnUser	    = 0xFD, // burn user EDID - internal boot flash.
			BurnDefault	    = 0xFE, // burn default EDID - internal boot flash.
			CopyBurn	    = 0xFF,	// copy external "live" flash to internal user flash.
			Data            = LoadData,     // EDID data sent from the host.
			Internal        = ReadInternal, // internal EDID data read back.
			External        = ReadExternal  // external EDID data read back.
		}

		/// <summary>
		/// The maximum packet sizes.
		/// </summary>
		public enum MaxPacketSizes
		{
			/// <summary>
			/// One USB 1.1 single-buffered packet holds at most 64 bytes. Larger data has to be
			/// split across several packets.
			/// </summary>
			Normal  	= 64 // for USB 1.1 x 1 max is 64 single buffered.
		}

		/// <summary>
		/// The memory map addresses of the panel processors. These are absolute addresses and should agree with the
		/// 18F2550 memory map for Production PIC code, bootcode and EEPROM.
		/// </summary>
		public enum PanelMemoryAddresses
		{
			/// <summary>
			/// The application area runs from 0x000800 to 0x007FFF inclusive, which is 0x7800 =
			/// 30720 bytes, the 30K noted below.
			/// </summary>
			ProgramStart = 0x000800,// Start of application program.
			ProgramEnd = 0x007FFF,	// end of application program. 30K application program area.
			/// <summary>
			/// EEPROM is 0xF00000 to 0xF000FF inclusive, so 256 bytes. The Board entries below are
			/// single locations inside this range.
			/// </summary>
			EEPROMStart = 0xF00000, // Start of EEPROM area
			EEPROMEnd = 0xF000FF,	// End of EEPROM area
			/// <summary>
			/// BoardType has the same address as EEPROMStart, so it is the first EEPROM byte.
			/// </summary>
			BoardType = 0xF00000,	// Panel Type consts.PanelMemory0
			BoardId = 0xF00001,		// Panel Id.PanelMemory1
			BoardPid = 0xF00010,	// PID of new project range 0x0000 - 0xFFFF.PanelMemory10
			SoftwareVersion = 0xF00020, // Panel Software Version.PanelMemory20
			HardwareVersion = 0xF00040, // Panel hardware version.PanelMemory40
			BootVersion = 0xF000D0,		// Version of bootload software.
			/// <summary>
			/// This is the same address as EEPROMEnd, so the boot flag is the last EEPROM byte.
			/// </summary>
			BootModeFlag = 0xF000FF		// Value of FF here indicates Panel should start in bootmode
		}

		/// <summary>
		/// Flags that indicate what is being sent to the panel.
		/// </summary>
		public enum ItemTypes
		{
			/// <summary>
			/// These occupy the low three bits. Values 0 to 3 fit in ActionMask (0x03), while the
			/// touch codes 4 and 5 do not.
			/// </summary>
			Key = 0x00,           // Keypress - value indicates State
			Fader = 0x01,         // Fader - Value inidcates Level.
			Wheel = 0x02,         // Wheel - Value indicates Level
			Roller = 0x03,        // Roller - Value indicates Level
			FaderTouchDown = 0x04,// Fader touched down - Value indicates Level
			FaderTouchUp = 0x05   // Fader touch up - value indiactes Level.
		}

		/// <summary>
		/// Masks to apply to the type and value bytes.
		/// </summary>
		public enum ItemTypeMasks
		{
			/// <summary>
			/// Type and index share one byte. TypeMask keeps the top three bits and IndexMask the
			/// low five, so 0x65 splits into type 0x60 and index 5. Each type step is 0x20, and an
			/// index runs from 0 to 31.
			/// </summary>
			ActionMask = 0x03,	// Value and state header masks
			TypeMask = 0xE0,	// Mask to extract type
			IndexMask = 0x1F	// Mask to extract an index value.
		}

		/// <summary>
		/// Bitflags indicating the panel section to read/write
		/// </summary>
		public enum PanelItems
		{
			/// <summary>
			/// These four share the 0x20 type bits under TypeMask. Only the low bits tell them
			/// apart, so they must stay below 0x40.
			/// </summary>
			RunStatus = 0x20,	// Set/Read run status
			ProgramStatus = 0x21,   // Set/Read prog status
			Program = 0x22,  // Write Program
			Eeprom = 0x23,   // Write EEProm
			/// <summary>
			/// The section starts are multiples of 0x20 so that they line up with TypeMask. A value
			/// that is not a multiple of 0x20 would mix into the index bits.
			/// </summary>
			Fader = 0x40,    // Begin of  fader status section
			Key = 0x60,      // Beginning of keyboard section
			Led = 0x80,      // Beginning of led section
			Wheel = 0xA0,    // Wheel LED
			Roller = 0xC0    // Roller LED
		}

		/// <summary>
		/// Quick and easy stores of panel generic data.
		/// </summary>
		public struct PanelData
		{
			/// <summary>
			/// Holds one ItemTypes value in a byte. Values above 5 have no named meaning.
			/// </summary>
			public byte Type;   // Item type, see ItemTypes.
			public byte Value;  // A level, or a button state or on/off value
		}

		/// <summary>
		/// Structure of a panel Hid packet.
		/// </summary>
		public struct PanelPacketHeader
		{
			/// <summary>
			/// The fields are declared in the order PanelId, CommandType, PacketSize: two bytes and
			/// then a 16-bit size, so a packet size is at most 65535.
			/// </summary>
			public byte PanelId;       // Id to indicate who this packet is for
			public byte CommandType;   // A Command code.
			public ushort PacketSize;     // The size of the packet.
		}

		/// <summary>
		/// RDM Error Reasons.
		/// </summary>
		public enum RdmErrorReasons
		{
			/// <summary>
			/// Reasons start at 1. No 0 value is defined.
			/// </summary>
			RdmNotEnabled = 0x01,		// RDM port is not enabled.
			TXNotEnabled = 0x02,		// Dmx Tx port is not enabled.
			IncorrectStartCode = 0x03,	// Unexpected start code.
			IncompleteTransaction = 0x04, // Receive terminated whilst receiving packet
			LastPacketLost = 0x05 		// Receive error caused next command packet to be lost.
		}
		#endregion
	}
}
