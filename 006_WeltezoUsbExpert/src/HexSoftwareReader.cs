/*
 * Parses one Intel HEX line per call from the base reader's hexFile and returns the absolute
 * address, record type and data bytes. Type 4 lines update addressOffset, which is added to the
 * addresses of later lines.
 */
using System.Globalization;
using Weltezo.UsbExpert.Update;
using Weltezo.General.ExceptionHandling;
using System.Runtime.CompilerServices;

namespace Weltezo.UsbExpert
{
	public class HexSoftwareReader : SoftwareReader
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool ReadLine(out int address, out int recordCode, out byte[] data)
		{
			data = null;
			address = 0;
			recordCode = 0;

			string line = this.hexFile.ReadLine();

			if (line != null)
			{
				// Counts one character for the line break.
				Position += line.Length + 1;

				if (line.Length > 11 && line.Substring(0, 1) == ":")
				{
					int dataLength = int.Parse(line.Substring(1, 2), NumberStyles.AllowHexSpecifier);
					address = int.Parse(line.Substring(3, 4), NumberStyles.AllowHexSpecifier);
					recordCode = int.Parse(line.Substring(7, 2), NumberStyles.AllowHexSpecifier);
					address += this.addressOffset;
					// The minimum length is 11 characters for the colon, header and checksum, plus
					// two hex digits per data byte; 16 data bytes need 43.
					if (line.Length < dataLength * 2 + 11)
					{
						return false;
					}
					if (recordCode == 4)
					{
						// Example: a type 4 line with data 0001 sets the offset to 0x10000, so a
						// later address of 0x0010 becomes 0x10010.
						this.addressOffset = int.Parse(line.Substring(9, 4), NumberStyles.AllowHexSpecifier);
						this.addressOffset <<= 16;
					}
					else
					{
						data = HexStringToByteArray(line.Substring(9, dataLength * 2));
					}
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}
			return true;
		}
	}
}
