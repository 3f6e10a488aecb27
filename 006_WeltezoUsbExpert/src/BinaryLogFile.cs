/*
 * Writes a binary event log of framed records to .dlg files in a directory, for subclasses that
 * call Open, AddItem and Close. Open creates the directory, then deletes .dlg files in name order
 * until the folder fits FileSizeLimit. It then appends to a file named from the serial number and
 * the UTC start date. Every AddItem overload writes the same record header and flushes. Reading
 * LogFile may close and reopen the file when the UTC day changes, so all writes go through that
 * property under one shared lock.
 */
using System;
using System.IO;
using Weltezo.General.ExceptionHandling;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

namespace Weltezo.UsbExpert
{
	public class BinaryLogFile
	{
		private DirectoryInfo m_directoryInfo;
		/// <summary>
		/// Guards the writer and the rollover. AddItem takes this lock and then reads LogFile,
		/// which locks it again; this works because C# locks are reentrant on the same thread.
		/// </summary>
		private object m_lockObject;
		private BinaryWriter m_logFile;
		private bool m_startNewLogEachDay;
		private long fileSizeLimit;
		/// <summary>
		/// Environment.TickCount value at the last day-change check, which limits that check to
		/// once per 60000 ms.
		/// </summary>
		private int m_tickCount;
		private string m_serialNumber;
		private DateTime m_startDate;

		public bool StartNewLogEachDay
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return m_startNewLogEachDay;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				m_startNewLogEachDay = value;
			}
		}

		public long FileSizeLimit
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return fileSizeLimit;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				fileSizeLimit = value;
			}
		}
		public BinaryWriter LogFile
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				lock (m_lockObject)
				{
					if (this.StartNewLogEachDay == true && m_logFile != null)
					{
						int tickCount = System.Environment.TickCount;

						// Throttles the check. For example, if the last check was at tick 100000,
						// reads before tick 160001 skip it.
						if (tickCount - m_tickCount > 60000)
						{
							if (m_directoryInfo == null)
							{
								throw new ApplicationException("Log directory not specified");
							}

							// Compares only the day of year of the UTC start date and the current
							// UTC time. On a change the file is closed and reopened in the same
							// directory, which gives it a new date stamp.
							if (this.StartDate.DayOfYear != DateTime.Now.ToUniversalTime().DayOfYear)
							{
								this.Close();
								this.Open(m_directoryInfo.FullName);
							}

							m_tickCount = tickCount;
						}
					}
					return m_logFile;
				}
			}
		}

		public string SerialNumber
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return m_serialNumber;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				// m_directoryInfo is set by the first Open and is never cleared by Close, so the
				// serial number can only be set before the first Open.
				if (m_directoryInfo != null)
				{
					throw new System.ApplicationException("Cannot change serial number while log file is open");
				}

				m_serialNumber = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected void Open(string Path)
		{
			try
			{
				lock (m_lockObject)
				{
					// Stored first so that TrimLog and later rollovers can use it even if creating
					// the directory or the file fails.
					this.m_directoryInfo = new DirectoryInfo(Path);
					if (Directory.Exists(Path) == false)
					{
						Directory.CreateDirectory(Path);
					}

					// Runs before the new writer is created. The current day's file, if it already
					// exists, is counted and can be deleted like the others.
					TrimLog();

					this.StartDate = DateTime.Now.ToUniversalTime();

					string name = "Log";

					// With an empty serial number the name is Log followed by the date stamp,
					// giving Log_yyMMdd.dlg.
					if (this.SerialNumber != String.Empty)
					{
						name += this.SerialNumber + "_";
					}

					name += this.DateStamp();

					try
					{
						m_logFile = new BinaryWriter(new FileStream(System.IO.Path.Combine(m_directoryInfo.FullName, name + ".dlg"), System.IO.FileMode.Append));
					}
					catch (System.UnauthorizedAccessException)
					{
						// If the primary file is refused for access reasons, the log goes to a
						// file with the same name plus _Secondary.
						m_logFile = new BinaryWriter(new FileStream(System.IO.Path.Combine(m_directoryInfo.FullName, name + "_Secondary.dlg"), System.IO.FileMode.Append));
					}
				}
			}
			catch (Exception e)
			{
				// Any other failure leaves no writer, so AddItem writes nothing until a later Open
				// succeeds.
				m_logFile = null;
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void TrimLog()
		{
			long excess = 0L;

			if (this.FileSizeLimit > 0L && this.m_directoryInfo != null)
			{
				// Example: a limit of 1000 bytes with .dlg files of 600, 500 and 300 bytes gives
				// an excess of 400. The first file in name order (600 bytes) is deleted, the
				// excess becomes -200 and the loop stops.
				excess = this.FolderSize() - this.FileSizeLimit;
				if (excess > 0L)
				{
					FileInfo[] files = this.m_directoryInfo.GetFiles("*.dlg");
					Array.Sort<FileInfo>(files, delegate(FileInfo f1, FileInfo f2)
					{
						// Sorting by name puts files with the same prefix in the order of their
						// yyMMdd stamp.
						return f1.Name.CompareTo(f2.Name);
					});
					foreach (FileInfo fileInfo in files)
					{
						excess -= fileInfo.Length;
						fileInfo.Delete();
						if (excess <= 0L)
						{
							break;
						}
					}
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private long FolderSize()
		{
			long size = 0L;
			if (this.m_directoryInfo != null)
			{
				// Counts only .dlg files directly in the directory, and returns zero when no
				// directory has been set.
				FileInfo[] files = this.m_directoryInfo.GetFiles("*.dlg");
				foreach (FileInfo fileInfo in files)
				{
					size += fileInfo.Length;
				}
			}
			return size;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected void Close()
		{
			lock (m_lockObject)
			{
				if (m_logFile != null)
				{
					this.m_logFile.Close();
					this.m_logFile = null;
				}
			}
		}

		public DateTime StartDate
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return m_startDate;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				m_startDate = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected string DateStamp()
		{
			// Six-digit year-month-day stamp with a leading underscore, taken from StartDate.
			return StartDate.ToString("_yyMMdd");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected void AddItem(byte ItemType, byte[] Data)
		{
			if (LogFile != null)
			{
				lock (m_lockObject)
				{
					// Record header: marker bytes 1 and 36, the UTC time as DateTime.ToBinary (8
					// bytes), TickCount (4), the item type (1), then a 4-byte payload length.
					// BinaryLogFileReader.ReadItem expects this layout. Data must not be null.
					LogFile.Write((byte)1);
					LogFile.Write((byte)36);
					LogFile.Write(DateTime.Now.ToUniversalTime().ToBinary());
					LogFile.Write(System.Environment.TickCount);
					LogFile.Write(ItemType);
					LogFile.Write(Data.Length);
					LogFile.Write(Data);
					LogFile.Flush();
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected void AddItem(byte ItemType, string Message)
		{
			if (LogFile != null)
			{
				lock (m_lockObject)
				{
					LogFile.Write((byte)1);
					LogFile.Write((byte)36);
					LogFile.Write(DateTime.Now.ToUniversalTime().ToBinary());
					LogFile.Write(System.Environment.TickCount);
					LogFile.Write(ItemType);
					// BinaryWriter prefixes the UTF-8 string with its 7-bit encoded byte length, so
					// the stored count includes both the prefix and the encoded bytes.
					int byteCount = new UTF8Encoding(false, true).GetByteCount(Message);
					// Example: a 200-byte message needs two prefix bytes because 200 is at least
					// 0x80, so the stored length is 202. The encoder is built to throw on invalid
					// characters such as unpaired surrogates.
					int prefixCount = 1;
					for (uint n = (uint)byteCount; n >= 0x80; n >>= 7)
					{
						prefixCount++;
					}
					LogFile.Write(prefixCount + byteCount);
					LogFile.Write(Message);
					LogFile.Flush();
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected void AddItem(byte ItemType, int Data1, int Data2, byte Data3)
		{
			if (LogFile != null)
			{
				lock (m_lockObject)
				{
					LogFile.Write((byte)1);
					LogFile.Write((byte)36);
					LogFile.Write(DateTime.Now.ToUniversalTime().ToBinary());
					LogFile.Write(System.Environment.TickCount);
					LogFile.Write(ItemType);
					// Payload length 9 is the two ints (4 bytes each) plus the one byte written
					// below.
					LogFile.Write(9);
					LogFile.Write(Data1);
					LogFile.Write(Data2);
					LogFile.Write(Data3);
					LogFile.Flush();
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public BinaryLogFile()
		{
			m_lockObject = new Object();
			// Daily rollover is on by default. StartDate holds local time until Open replaces it
			// with UTC.
			m_startNewLogEachDay = true;
			m_serialNumber = String.Empty;
			m_startDate = DateTime.Now;
		}
	}
}
