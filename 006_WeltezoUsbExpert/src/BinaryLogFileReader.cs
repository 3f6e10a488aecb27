/*
 * Reads back records written by BinaryLogFile, one at a time. Open must find an existing file.
 * ReadItem checks the two marker bytes, skips the tick count, returns the item type and payload,
 * and stores the item's time in CurrentLogTime. After a LogReadException, Repair moves the reader
 * to the next record start, and Progress reports how far through the file the reader is.
 */
using System;
using System.IO;

namespace Weltezo.UsbExpert
{
	public class BinaryLogFileReader
	{
		private FileInfo m_fileInfo;
		private BinaryReader m_reader;
		private object m_lockObject;
		private DateTime m_currentLogTime;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void Open(string FileName)
		{
			this.m_fileInfo = new FileInfo(FileName);
			if (this.m_fileInfo.Exists)
			{
				// If the file does not exist the reader stays null, and ReadItem and Progress then
				// fail.
				this.m_reader = new BinaryReader(File.OpenRead(FileName));
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void Close()
		{
			if (m_reader != null)
			{
				m_reader.Close();
			}
		}

		public DateTime CurrentLogTime
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				lock (m_lockObject)
				{
					return m_currentLogTime;
				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				lock (m_lockObject)
				{
					m_currentLogTime = value;
				}
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void ReadItem(out byte itemType, out byte[] data)
		{
			if (this.m_reader.ReadByte() != 1)
			{
				throw new LogReadException("Log file corrupt");
			}
			if (this.m_reader.ReadByte() != 36)
			{
				throw new LogReadException("Bad log file item type");
			}
			long time = this.m_reader.ReadInt64();
			// The writer's TickCount value is read and discarded.
			this.m_reader.ReadInt32();
			itemType = this.m_reader.ReadByte();
			int count = this.m_reader.ReadInt32();
			// In a truncated file, ReadBytes can return fewer than count bytes.
			data = this.m_reader.ReadBytes(count);
			m_currentLogTime = DateTime.FromBinary(time);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void Repair()
		{
			// Scans forward, one byte at a time, for a 1 followed by 36.
			while (this.m_reader.ReadByte() != 1 || this.m_reader.PeekChar() != 36)
			{
			}
			// The loop consumed the 1 and only peeked at the 36, so stepping back one byte leaves
			// the stream on the 1 for the next ReadItem. If no marker follows, ReadByte throws at
			// the end of the stream.
			this.m_reader.BaseStream.Seek(-1L, SeekOrigin.Current);
		}

		public float Progress
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				// Clamped to 1. A zero-length file gives 0/0, which is NaN.
				return Math.Min((float)this.m_reader.BaseStream.Position / (float)this.m_reader.BaseStream.Length, 1f);
			}
		}

		public BinaryLogFileReader()
		{
			m_lockObject = new Object();
		}
	}
}
