using System;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace Weltezo.WinUSB.Framework
{
	#region enums & delegates

	public enum POLICY_TYPE
	{
		/// <summary>
		/// Only the first member has an explicit value, so the rest count up from it. For example,
		/// AUTO_CLEAR_STALL is 2 and RAW_IO is 7. Reordering or inserting members changes every
		/// value after that point.
		/// </summary>
		SHORT_PACKET_TERMINATE = 0x01,
		AUTO_CLEAR_STALL,
		PIPE_TRANSFER_TIMEOUT,
		IGNORE_SHORT_PACKETS,
		ALLOW_PARTIAL_READS,
		AUTO_FLUSH,
		RAW_IO,
	}

	/// <summary>
	/// The values are implicit: In is 0, Out is 1 and InOut is 2. Keep the order if these numbers
	/// are stored or compared.
	/// </summary>
	public enum USBD_PIPE_DIRECTION
	{                         //                  base on the standpoint of Host
		In = 0,						//	IN Endpoint			  usb---->host
		Out,						//	OUT Endpoint		host--->usb  
		InOut,						//	INOUT Endpoint						
	}

	//
	// Pipe Type
	//
	public enum USBD_PIPE_TYPE
	{
		/// <summary>
		/// The later members are numbered implicitly from 0, so Bulk is 2 and Interrupt is 3.
		/// </summary>
		UsbdPipeTypeControl = 0x00, // bi-directional + low priority
		UsbdPipeTypeIsochronous,
		UsbdPipeTypeBulk,           // +high priority
		UsbdPipeTypeInterrupt,      // low priority + high priority interrupt should be INPUT from device
	}

	public enum USB_DEVICE_SPEED
	{
		/// <summary>
		/// The numbering starts at 1, so a default (zero) value of this enum matches no named
		/// speed.
		/// </summary>
		UsbLowSpeed = 1,
		UsbFullSpeed,
		UsbHighSpeed,
	}

	public enum UsbStatusCodes
	{
		// USBD_STATUS error values                       // Hex Value
		USBD_STATUS_ERROR =	unchecked((int)0x80000000),	// 0x80000000 USBD
		/// <summary>
		/// -1 is the int form of 0xFFFFFFFF. This is a different member from the WinDriver
		/// INVALID_HANDLE further down.
		/// </summary>
		STATUS_INVALID_HANDLE = -1,                        // 0xFFFFFFFF
		USBD_STATUS_NO_MEMORY = unchecked((int)0x80000100),	// 0x80000100 USBD
		USBD_STATUS_INVALID_URB_FUNCTION = unchecked((int)0x80000200),// 0x80000200 USBD
		USBD_STATUS_INVALID_PARAMETER = unchecked((int)0x80000300),	// 0x80000300 USBD
		USBD_STATUS_ERROR_BUSY = unchecked((int)0x80000400),		// 0x80000400 USBD
		USBD_STATUS_REQUEST_FAILED = unchecked((int)0x80000500),		// 0x80000500 USBD
		USBD_STATUS_INVALID_PIPE_HANDLE = unchecked((int)0x80000600),// 0x80000600 USBD
		USBD_STATUS_NO_BANDWIDTH = unchecked((int)0x80000700),		// 0x80000700 USBD
		USBD_STATUS_INTERNAL_HC_ERROR = unchecked((int)0x80000800),	// 0x80000800 USBD
		USBD_STATUS_ERROR_SHORT_TRANSFER = unchecked((int)0x80000900),// 0x80000900 USBD

		
		// USBD_STATUS success values
		STATUS_SUCCESS = 0x00,									// 0x00000000 USBD
		/// <summary>
		/// This shares the value 0 with STATUS_SUCCESS. Either name may come back when the value is
		/// turned into text, so compare values rather than names.
		/// </summary>
		USBD_STATUS_SUCCESS = STATUS_SUCCESS,					// 00000000 USBD

		USBD_STATUS_PENDING = unchecked((int)0x40000000), // 0x40000000 USBD

		// USBD_STATUS warning values
		USBD_STATUS_HALTED = unchecked((int)0xC0000000),

		// USBD_STATUS additional values
		USBD_STATUS_CRC = unchecked((int)0xC0000001),
		USBD_STATUS_BTSTUFF = unchecked((int)0xC0000002),
		USBD_STATUS_DATA_TOGGLE_MISMATCH = unchecked((int)0xC0000003),
		USBD_STATUS_STALL_PID = unchecked((int)0xC0000004),
		USBD_STATUS_DEV_NOT_RESPONDING = unchecked((int)0xC0000005),
		USBD_STATUS_PID_CHECK_FAILURE = unchecked((int)0xC0000006),
		USBD_STATUS_UNEXPECTED_PID = unchecked((int)0xC0000007),
		USBD_STATUS_DATA_OVERRUN = unchecked((int)0xC0000008),
		USBD_STATUS_DATA_UNDERRUN = unchecked((int)0xC0000009),
		USBD_STATUS_RESERVED1 = unchecked((int)0xC000000A),
		USBD_STATUS_RESERVED2 = unchecked((int)0xC000000B),
		USBD_STATUS_BUFFER_OVERRUN = unchecked((int)0xC000000C),
		USBD_STATUS_BUFFER_UNDERRUN = unchecked((int)0xC000000D),
		USBD_STATUS_NOT_ACCESSED = unchecked((int)0xC000000F),
		USBD_STATUS_FIFO = unchecked((int)0xC0000010),
		USBD_STATUS_XACT_ERROR = unchecked((int)0xC0000011),
		USBD_STATUS_BABBLE_DETECTED = unchecked((int)0xC0000012),
		USBD_STATUS_DATA_BUFFER_ERROR = unchecked((int)0xC0000013),

		USBD_STATUS_ENDPOINT_HALTED = unchecked((int)0xC0000030),

		// 	Following USBD error codes are not 
			// documented in USB Specification 1.1

		USBD_STATUS_BAD_START_FRAME = unchecked((int)0xC0000A00),		// 0xC0000A00, BADFRAME
		USBD_STATUS_ISOCH_REQUEST_FAILED = unchecked((int)0xC0000B00),	// 0xC0000B00,
		USBD_STATUS_FRAME_CONTROL_OWNED = unchecked((int)0xC0000C00),	// 0xC0000C00,
		USBD_STATUS_FRAME_CONTROL_NOT_OWNED = unchecked((int)0xC0000D00),// 0xC0000D00,
		USBD_STATUS_NOT_SUPPORTED = unchecked((int)0xC0000E00),	// 0xC0000E00,
		USBD_STATUS_INAVLID_CONFIGURATION_DESCRIPTOR = unchecked((int)0xC0000F00),// 0xC0000F00, USBD2
		USBD_STATUS_INSUFFICIENT_RESOURCES = unchecked((int)0xC0001000),			// 0xC0001000, USBD2
		USBD_STATUS_SET_CONFIG_FAILED = unchecked((int)0xC0002000),				// 0xC0002000, USBD2
		USBD_STATUS_BUFFER_TOO_SMALL = unchecked((int)0xC0003000),				// 0xC0003000, USBD2
		USBD_STATUS_INTERFACE_NOT_FOUND = unchecked((int)0xC0004000),				// 0xC0004000, USBD2
		USBD_STATUS_INAVLID_PIPE_FLAGS = unchecked((int)0xC0005000),				// 0xC0005000, USBD2
		USBD_STATUS_TIMEOUT = unchecked((int)0xC0006000),							// 0xC0006000, USBD2
		USBD_STATUS_DEVICE_GONE = unchecked((int)0xC0007000),						// 0xC0007000, USBD2
		USBD_STATUS_STATUS_NOT_MAPPED = unchecked((int)0xC0008000),				// 0xC0008000, USBD2

		USBD_STATUS_CANCELED = unchecked((int)0xC0010000),						// 0xC0010000, USBD2

		USBD_STATUS_ISO_NOT_ACCESSED_BY_HW = unchecked((int)0xC0020000),			// 0xC0020000,USBD3
		USBD_STATUS_ISO_TD_ERROR = unchecked((int)0xC0030000),					// 0xC0030000,USBD3
		USBD_STATUS_ISO_NA_LATE_USBPORT = unchecked((int)0xC0040000),				// 0xC0040000,USBD3
		USBD_STATUS_ISO_NOT_ACCESSED_LATE = unchecked((int)0xC0050000),			// 0xC0050000 USBD3

		// WinDriver errors                                                    //Hex Value
		WINDRIVER_STATUS_ERROR = 0x20000000,   // to identify WD custom errors 
		/// <summary>
		/// From here each member is one more than the last, counting up from
		/// WINDRIVER_STATUS_ERROR. The hex comments are only correct while no member is inserted,
		/// removed or moved.
		/// </summary>
		INVALID_HANDLE,                    // 0x20000001 WD
		INVALID_PIPE_NUMBER,               // 0x20000002 WD
		READ_WRITE_CONFLICT,           // 0x20000003 WD
		ZERO_PACKET_SIZE,              // 0x20000004 WD
		INSUFFICIENT_RESOURCES,        // 0x20000005 WD
		UNKNOWN_PIPE_TYPE,             // 0x20000006 WD
		SYSTEM_INTERNAL_ERROR,         // 0x20000007 WD
		DATA_MISMATCH,                 // 0x20000008 WD
		NO_LICENSE,                    // 0x20000009 WD
		NOT_IMPLEMENTED,               // 0x2000000A WD
		KERPLUG_FAILURE,               // 0x2000000B WD
		FAILED_ENABLING_INTERRUPT,     // 0x2000000C WD
		INTERRUPT_NOT_ENABLED,         // 0x2000000D WD
		RESOURCE_OVERLAP,              // 0x2000000E WD
		DEVICE_NOT_FOUND,              // 0x2000000F WD
		WRONG_UNIQUE_ID,               // 0x20000010 WD
		OPERATION_ALREADY_DONE,        // 0x20000011 WD
		INTERFACE_DESCRIPTOR_ERROR,    // 0x20000012 WD
		SET_CONFIGURATION_FAILED,      // 0x20000013 WD
		CANT_OBTAIN_PDO,               // 0x20000014 WD
		TIME_OUT_EXPIRED,              // 0x20000015 WD
		IRP_CANCELED,                  // 0x20000016 WD
		FAILED_USER_MAPPING,           // 0x20000017 WD
		FAILED_KERNEL_MAPPING,         // 0x20000018 WD
		NO_RESOURCES_ON_DEVICE,        // 0x20000019 WD
		NO_EVENTS,                     // 0x2000001A WD
		INVALID_PARAMETER,			   // 0x2000001B WD
		INCORRECT_VERSION,			   // 0x2000001C WD
		TRY_AGAIN,					   // 0x2000001D WD
		WINDRIVER_NOT_FOUND,		   // 0x2000001E WD
		INVALID_IOCTL,				   // 0x2000001F WD
		OPERATION_FAILED,              // 0x20000020 WD
		INVALID_32BIT_APP,             // 0x20000021 WD
		TOO_MANY_HANDLES,             // 0x20000022 WD
		NO_DEVICE_OBJECT,             // 0x20000023 WD
	}



	/// <summary>
	/// This is called with the pipe that produced the data, the status of the read, the bytes, the
	/// byte count and a timestamp.
	/// </summary>
	public delegate void NewDataHandler(IUsbPipe pipe, UsbStatusCodes status, byte[] data, uint bytesRead, TimeSpan timeStamp);

	#endregion delegates

} // namespace Weltezo.WinUSB.Framework
