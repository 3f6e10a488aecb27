using System;
using System.IO;
using System.Globalization;

namespace Weltezo.UsbExpert
{
	/// <summary>
	/// Reads Intel HEX files record by record.
	/// </summary>

	public class HexFileReader
	{

		#region Private Fields

		private StreamReader _HexFile;

		private int _addressOffset;
		private int _position;

		#endregion

		#region Public Methods

		/// <summary>
		/// Opens a hex file for reading
		/// </summary>
		/// <param name="Filename">Full Path and filename to read</param>
		/// <returns>True if the file was opened</returns>

		public bool Open(string Filename)
		{
			FileInfo fInfo = new FileInfo(Filename);

			// Return false if the file specified does not exist
			if(fInfo.Exists)
			{
				_HexFile = new StreamReader(Filename);
				_position = 0;
			} 
			else 
				return false;

			return true;
		}


		public void Close()
		{
			if(_HexFile != null)
				_HexFile.Close();
		}


		/// <summary>
		/// Gets the current posisitin in the file
		/// </summary>
		public int Position
		{
			get{return _position;}
		}


		/// <summary>
		/// Gets the length of the file
		/// </summary>
		public int Length
		{
			// Throws if Open has not succeeded.
			get{return (int)_HexFile.BaseStream.Length;}
		}


		public bool ReadLine(out int address, out int recordCode, out byte[] data)
		{
			data = null;
			address = 0;
			recordCode = 0;

			// read the next record
			string str = _HexFile.ReadLine();
			if(str == null)
				return false;
			// Advances by the line length plus one for the newline, so a CRLF file undercounts by
			// one character per line.
			_position += str.Length + 1;

			// The shortest valid record is 11 characters: colon, length, address, type and
			// checksum.
			if(str.Length > 11 && str.Substring(0,1) == ":")
			{
				int dataLength = Int32.Parse(str.Substring(1,2), NumberStyles.AllowHexSpecifier);
				address = Int32.Parse(str.Substring(3,4), NumberStyles.AllowHexSpecifier);
				recordCode = Int32.Parse(str.Substring(7,2), NumberStyles.AllowHexSpecifier);

				// The offset from the last type 04 record applies to every later record, so
				// addresses reach above 64K.
				address = address + _addressOffset;

				//Check the record length to make sure it hasn't been truncated
				if(str.Length < (dataLength*2 + 11))
					return false;

				// type 04 - extended linear address
				if(recordCode == 4)
				{
					// The type 04 record itself keeps the old offset in its returned address, and
					// its data is null.
					_addressOffset = Int32.Parse(str.Substring(9, 4), NumberStyles.AllowHexSpecifier);;
					// The 16-bit value is the upper half of the address, e.g. 0x0001 becomes
					// 0x10000.
					_addressOffset <<= 16;
				} 
				
				else data = HexStringToByteArray(str.Substring(9,dataLength*2));
			}
			else
				return false;

			return true;

		}



		#endregion

		#region Private methods

		
		/// <summary>
		/// An odd trailing hex digit is ignored.
		/// </summary>
		private byte[] HexStringToByteArray(string HexString)
		{
			byte[] arr;

			int length = HexString.Length/2;
			arr = new byte[HexString.Length/2];
			for(int i = 0 ; i < length ; i++)
				arr[i] = Byte.Parse(HexString.Substring(i*2,2), NumberStyles.AllowHexSpecifier);

			return arr;
		}

		#endregion

	}
}
