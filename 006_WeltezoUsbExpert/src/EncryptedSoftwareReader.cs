/*
 * Reads a software file whose content is raw bytes rather than text records. Open lets the base
 * class open the file, wraps its stream in a BinaryReader, and parses the header for the target
 * ids and version string. ReadLine then hands out the file in chunks of up to 56 bytes and updates
 * Position after each chunk.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Runtime.CompilerServices;

using Weltezo.UsbExpert.Panels;
using Weltezo.UsbExpert.Update;

namespace Weltezo.UsbExpert
{
	/// <summary>
	/// Reads and parses embedded encrypted software
	/// </summary>
	public class EncryptedSoftwareReader : SoftwareReader
	{
		#region Variables

		private BinaryReader br;
		private int targetManufacturerId;
		private int targetPid;
		private string softwareVersion;

		public int TargetManufacturerId
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return targetManufacturerId;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				targetManufacturerId = value;
			}
		}

		public int TargetPid
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return targetPid;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				targetPid = value;
			}
		}

		public string SoftwareVersion
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return softwareVersion;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			protected set
			{
				softwareVersion = value;
			}
		}
		#endregion

		#region Methods
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ReadHeader()
		{
			// The header holds a 2-byte manufacturer id and a 2-byte product id, both big-endian,
			// then 12 reserved bytes and 64 version bytes, 80 bytes in all.
			br.BaseStream.Seek(0, SeekOrigin.Begin);

			TargetManufacturerId = IPAddress.NetworkToHostOrder(br.ReadInt16());
			TargetPid = IPAddress.NetworkToHostOrder(br.ReadInt16());

			br.BaseStream.Seek(12, SeekOrigin.Current); // skip reserved

			SoftwareVersion = PanelBase.ProcessVersionString(br.ReadBytes(64), 0x01);

			// Rewinds the shared stream, so ReadLine starts again at offset 0 and returns the
			// header bytes as part of the first chunk.
			hexFile.BaseStream.Seek(0, SeekOrigin.Begin); // ready for next line
		}

		/// <summary>
		/// Open embedded and encrypted version of file
		/// </summary>
		/// <param name="Filename"></param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool Open(string Filename)
		{
			if (base.Open(Filename))
			{
				// The reader is created only after base.Open succeeds, because it wraps hexFile's
				// stream.
				br = new BinaryReader(hexFile.BaseStream);
				ReadHeader();
				return (true);
			}

			return (false);
		}

		/// <summary>
		/// Close software file
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Close()
		{
			br = null;
			base.Close();
		}

		/// <summary>
		/// Read software line
		/// </summary>
		/// <param name="address"></param>
		/// <param name="recordCode"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool ReadLine(out int address, out int recordCode, out byte[] data)
		{
			address = 0;
			recordCode = 0;

			// Example: a 120-byte file yields chunks of 56, 56 and 8 bytes, then false. address
			// and recordCode stay 0 for every chunk.
			int nBytes = Math.Min(56, (int)(br.BaseStream.Length - br.BaseStream.Position));

			if (nBytes > 0)
			{
				data = br.ReadBytes(nBytes);
				Position = (int)br.BaseStream.Position;
				return true;
			}

			data = null;
			return false;
		}
		#endregion

		#region Constructors
		[MethodImpl(MethodImplOptions.NoInlining)]
		public EncryptedSoftwareReader()
		{
			softwareVersion = string.Empty;
		}
		#endregion
	}
}
