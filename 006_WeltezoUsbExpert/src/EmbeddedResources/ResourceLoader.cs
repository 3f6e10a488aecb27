/*
 * Serves assemblies and resources that sit compressed inside the program to the runtime.
 * Initialize subscribes OnResourceResolve to AppDomain.ResourceResolve once, guarded by the
 * initialized flag. While resourcesLoaded is false, the first resolve request, or a
 * GetManifestResourceNames call on the marked assembly, calls LoadResources. After that, requests
 * whose name is in resourceNames are answered with resourceAssembly. The nested Decompressor
 * checks a 32-byte header marked with DeCm and expands back-reference, fill and literal tokens
 * into a buffer sized from that header. The object-typed helpers at the end each wrap a cast and a
 * single call on a stream, reader or assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Bootstrap;
using MetadataTokens;

namespace EmbeddedResources;

internal partial class ResourceLoader
{
	internal partial class Decompressor
	{
		/// <summary>
		/// Calls StartupHook.Touch so that the StartupHook static constructor, and with it
		/// ResourceLoader.Initialize, runs before a Decompressor is used.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Decompressor()
		{
			StartupHook.Touch();
		}

		/// <summary>
		/// Reads up to four bytes as a little-endian value. On little-endian hosts it always loads
		/// four bytes whatever Length is, so the source needs four readable bytes.
		/// </summary>
		private static unsafe uint ReadUInt32(void* Source, uint Length)
		{
			uint result = 0u;
			if (BitConverter.IsLittleEndian)
			{
				result = *(uint*)Source;
			}
			else
			{
				byte* ptr = (byte*)Source;
				uint num = Length;
				bool flag = num == 4;
				if (flag)
				{
					result = *ptr | (uint)(*(ptr + 1)) << 8 | (uint)(*(ptr + 2)) << 16 | (uint)(*(ptr + 3)) << 24;
				}
				else
				{
					bool flag2 = num == 3;
					if (flag2)
					{
						result = *ptr | (uint)(*(ptr + 1)) << 8 | (uint)(*(ptr + 2)) << 16;
					}
					else
					{
						bool flag3 = num == 2;
						if (flag3)
						{
							result = *ptr | (uint)(*(ptr + 1)) << 8;
						}
						else
						{
							bool flag4 = num == 1;
							if (flag4)
							{
								result = *ptr;
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Stores Value in little-endian order. On little-endian hosts, lengths 2 to 4 all write
		/// four bytes, and a length outside 1 to 4 writes nothing.
		/// </summary>
		private static unsafe void WriteUInt32(uint Value, void* Dest, uint Length)
		{
			if (BitConverter.IsLittleEndian)
			{
				uint num = Length;
				switch (num)
				{
					case 1u:
						*(byte*)Dest = (byte)Value;
						return;
					case 3u:
					case 4u:
					case 2u:
						*(int*)Dest = (int)Value;
						return;
				}
			}
			else
			{
				byte* ptr = (byte*)Dest;
				uint num2 = Length;
				bool flag = num2 == 4;
				if (flag)
				{
					*ptr = (byte)Value;
					*(ptr + 1) = (byte)(Value >> 8);
					*(ptr + 2) = (byte)(Value >> 16);
					*(ptr + 3) = (byte)(Value >> 24);
				}
				else
				{
					bool flag2 = num2 == 3;
					if (flag2)
					{
						*ptr = (byte)Value;
						*(ptr + 1) = (byte)(Value >> 8);
						*(ptr + 2) = (byte)(Value >> 16);
					}
					else
					{
						bool flag3 = num2 == 2;
						if (flag3)
						{
							*ptr = (byte)Value;
							*(ptr + 1) = (byte)(Value >> 8);
						}
						else
						{
							bool flag4 = num2 == 1;
							if (flag4)
							{
								*ptr = (byte)Value;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Compares Size bytes and stops at the first difference. A Size of 0 yields true.
		/// </summary>
		private static unsafe bool BytesEqual(void* SBuf1, void* SBuf2, uint Size)
		{
			bool result = true;
			for (uint num = 0u; num < Size; num++)
			{
				result &= ((byte*)SBuf1)[num] == ((byte*)SBuf2)[num];
				if (!result)
				{
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Tests whether the bytes at SBuf1 begin with the ASCII form of Str. Only Str's length is
		/// compared, so longer data still matches.
		/// </summary>
		private static unsafe bool MatchesString(void* SBuf1, string Str)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(Str);
			bool result;
			fixed (byte* pin = bytes)
			{
				result = BytesEqual(SBuf1, pin, (uint)bytes.Length);
			}
			return result;
		}

		private static unsafe void Fill(void* Dest, byte Fill, uint Size)
		{
			for (uint num = 0u; num < Size; num++)
			{
				((byte*)Dest)[num] = Fill;
			}
		}

		private static unsafe void Copy(void* Dest, void* Src, uint Length)
		{
			for (uint num = 0u; num < Length; num++)
			{
				((byte*)Dest)[num] = ((byte*)Src)[num];
			}
		}

		private static unsafe void CopyString(void* Dest, string Str)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(Str);
			fixed (byte* pin = bytes)
			{
				Copy(Dest, pin, (uint)bytes.Length);
			}
		}

		/// <summary>
		/// On little-endian hosts this copies in four-byte words, rounding Size up, so up to three
		/// bytes past Size are written; a Size of 6, for example, writes 8 bytes. That is why
		/// DecompressBlock keeps a four-byte margin before outputEnd. Big-endian hosts copy byte by
		/// byte forward, or through Copy when the source range ends before Dest.
		/// </summary>
		private static unsafe void CopyFast(byte* Dest, byte* Src, uint Size)
		{
			if (BitConverter.IsLittleEndian)
			{
				bool flag = Size <= 4;
				if (flag)
				{
					*(int*)Dest = *(int*)Src;
					return;
				}
				for (byte* ptr = Dest + (int)Size; Dest < ptr; Dest += 4, Src += 4)
				{
					*(int*)Dest = *(int*)Src;
				}
			}
			else
			{
				bool flag2 = Size > 8 && Src + (int)Size < Dest;
				if (flag2)
				{
					Copy(Dest, Src, Size);
					return;
				}
				for (byte* ptr2 = Dest + (int)Size; Dest < ptr2; Dest++, Src++)
				{
					*Dest = *Src;
				}
			}
		}

		/// <summary>
		/// Returns the uint at slot Field, counted from Index, or 0 when the DeCm marker is not at
		/// Index.
		/// </summary>
		private static unsafe uint ReadHeaderField(byte[] Src, uint Index, HeaderField Field)
		{
			uint result = 0u;
			fixed (byte* ptr = Src)
			{
				if (MatchesString(ptr + Index, "DeCm"))
				{
					result = ((uint*)(ptr + Index))[(int)Field];
				}
			}
			return result;
		}

		private static uint GetCompressedSize(byte[] Src)
		{
			return ReadHeaderField(Src, 0u, HeaderField.CompressedSize);
		}

		public static uint GetDecompressedSize(byte[] Src, uint Index)
		{
			return ReadHeaderField(Src, Index, HeaderField.DecompressedSize);
		}

		/// <summary>
		/// Expands the block whose header starts at Start into Dest and returns the bytes written,
		/// or 0 when a header check fails. The header uints are: [0] the marker; [1] must be 3; [2]
		/// a byte length whose last four bytes must hold the marker again; [3] the output size; [4]
		/// equal to 1 when the body is compressed. The body starts 32 bytes in.
		/// </summary>
		private static unsafe uint DecompressBlock(byte[] Src, uint Start, byte[] Dest)
		{
			fixed (byte* source = Src)
			{
				fixed (byte* target = Dest)
				{
					byte* header = source + (int)Start;
					uint headerSize = 32u;
					byte* input = header + (int)headerSize;
					byte* output = target;
					uint* fields = (uint*)header;
					byte* outputEnd = target + (int)ReadUInt32(fields + 3, 4u);
					// control holds the remaining flag bits of the current control word. The value
					// 1 is the sentinel meaning every flag is spent and the next four input bytes
					// are a fresh control word.
					uint control = 1u;
					// Indexed by the control word's low four bits, this gives how many literal
					// bytes the literal branch keeps in one step.
					uint[] literalCounts = new uint[16]
					{
						4u,
						0u,
						1u,
						0u,
						2u,
						0u,
						1u,
						0u,
						3u,
						0u,
						1u,
						0u,
						2u,
						0u,
						1u,
						0u
					};
					// A four-byte margin before outputEnd; word-sized copies past this point could
					// run beyond Dest.
					byte* lastSafe = outputEnd - 4;

					if (!MatchesString(fields, "DeCm"))
					{
						return 0u;
					}
					if (ReadUInt32(fields + 1, 4u) != 3)
					{
						return 0u;
					}
					if (!MatchesString(header + (int)ReadUInt32(fields + 2, 4u) - 4, "DeCm"))
					{
						return 0u;
					}
					// Any value other than 1 means the body is stored: it is copied verbatim and
					// the slot-3 size is returned.
					if (ReadUInt32(fields + 4, 4u) != 1)
					{
						Copy(target, header + (int)headerSize, ReadUInt32(fields + 3, 4u));
						return ReadUInt32(fields + 3, 4u);
					}
					// An output of four bytes or fewer makes output start at or past lastSafe. The
					// token loop is skipped: the control word is stepped over and bytes are copied
					// one at a time.
					if (output >= lastSafe)
					{
						input += 4;
						while (output < outputEnd)
						{
							*(output++) = *(input++);
						}
						return (uint)(output - target);
					}

					while (true)
					{
						if (control == 1)
						{
							control = ReadUInt32(input, 4u);
							input += 4;
						}
						uint word = ReadUInt32(input, 4u);
						// A set low flag bit marks a back-reference token. The token's low bits
						// select one of six encodings, tested from the shortest.
						if ((control & 1) == 1)
						{
							control >>= 1;
							if ((word & 3) == 0)
							{
								// One-byte token: the offset is at most 63 and the length is fixed
								// at 3.
								uint offset = (word & 0xFF) >> 2;
								CopyFast(output, output - (int)offset, 3u);
								output += 3;
								input += 1;
							}
							else if ((word & 2) == 0)
							{
								uint offset = (word & 0xFFFF) >> 2;
								CopyFast(output, output - (int)offset, 3u);
								output += 3;
								input += 2;
							}
							else if ((word & 1) == 0)
							{
								// Example: a low word of 0x0106 has bit 1 set and bit 0 clear,
								// giving offset 0x0106 >> 6 = 4 and length ((0x0106 >> 2) & 0xF) +
								// 3 = 4, from two input bytes.
								uint offset = (word & 0xFFFF) >> 6;
								uint length = ((word >> 2) & 0xF) + 3u;
								CopyFast(output, output - (int)offset, length);
								output += (int)length;
								input += 2;
							}
							else if ((word & 4) == 0)
							{
								// Three-byte token: a 16-bit offset and a length of 3 to 34.
								uint offset = (word & 0xFFFFFF) >> 8;
								uint length = ((word >> 3) & 0x1F) + 3u;
								CopyFast(output, output - (int)offset, length);
								output += (int)length;
								input += 3;
							}
							else if ((word & 8) == 0)
							{
								// Four-byte token: the offset comes from the top 17 bits, and the
								// length ranges from 3 to 2050.
								uint offset = word >> 15;
								uint length = ((word >> 4) & 0x7FF) + 3u;
								CopyFast(output, output - (int)offset, length);
								output += (int)length;
								input += 4;
							}
							else
							{
								// Run token: the third byte is the fill value and bits 4 to 15
								// give a length of 0 to 4095. Nothing is read from earlier output.
								byte fill = (byte)(word >> 16);
								uint length = (word >> 4) & 0xFFF;
								Fill(output, fill, length);
								output += (int)length;
								input += 3;
							}
						}
						else
						{
							// Literal path: four bytes are copied, but output, input and control
							// all advance by the table count. Only that many bytes are kept, and
							// one zero flag bit is used per kept byte.
							CopyFast(output, input, 4u);
							uint count = literalCounts[control & 0xFu];
							output += (int)count;
							input += (int)count;
							control >>= (int)count;
							// Leaving here keeps the word copies clear of Dest's end; the tail
							// loop finishes the remaining bytes.
							if (output >= lastSafe)
							{
								break;
							}
						}
					}

					// Remaining bytes are copied as literals. When control reaches the sentinel, a
					// control word is skipped and control is reset to 0x80000000, so 31 more bytes
					// pass before the next skip.
					while (output < outputEnd)
					{
						if (control == 1)
						{
							input += 4;
							control = 2147483648u;
						}
						*(output++) = *(input++);
						control >>= 1;
					}
					return (uint)(output - target);
				}
			}
		}

		/// <summary>
		/// Reads the file with a single Read call into an array sized to the stream length. The
		/// stream is closed even if reading throws.
		/// </summary>
		private static byte[] ReadFile(string InFile)
		{
			byte[] array = null;
			Stream stream = File.Open(InFile, FileMode.Open, FileAccess.Read, FileShare.Read);
			try
			{
				array = new byte[stream.Length];
				stream.Read(array, 0, array.Length);
			}
			finally
			{
				stream.Close();
			}
			return array;
		}

		public static byte[] CompressFile(string InFile)
		{
			byte[] src = ReadFile(InFile);
			return Compress(src);
		}

		public static byte[] DecompressFile(string InFile)
		{
			byte[] src = ReadFile(InFile);
			return Decompress(src);
		}

		public static byte[] Compress(byte[] Src)
		{
			return CompressRange(Src, 0u, Convert.ToUInt32(Src.Length));
		}

		public static byte[] Decompress(byte[] Src)
		{
			return DecompressAt(Src, 0u);
		}

		/// <summary>
		/// The scratch buffer is the input length plus 36000 bytes. The result is a copy trimmed to
		/// the size CompressBlock returns.
		/// </summary>
		public static byte[] CompressRange(byte[] Src, uint Index, uint Length)
		{
			byte[] array = new byte[(long)(Length + 36000u)];
			uint num = CompressBlock(Src, Index, array, Length);
			byte[] array2 = new byte[num];
			for (uint num3 = 0u; num3 < num; num3++)
			{
				array2[num3] = array[num3];
			}
			return array2;
		}

		/// <summary>
		/// Returns null when the header at Index lacks the marker or records a size of 0. Otherwise
		/// it returns a buffer of the recorded size, filled by DecompressBlock.
		/// </summary>
		public static byte[] DecompressAt(byte[] Src, uint Index)
		{
			uint num = GetDecompressedSize(Src, Index);
			byte[] array = null;
			if (num != 0)
			{
				array = new byte[num];
				DecompressBlock(Src, Index, array);
			}
			return array;
		}
	}

	/// <summary>
	/// Starts empty, so no resolve request matches until the array is replaced.
	/// </summary>
	private static string[] resourceNames = new string[0];
	private static Assembly resourceAssembly = null;
	private static bool resourcesLoaded = false;
	private static bool initialized = false;

	/// <summary>
	/// Calls LoadResources while resourcesLoaded is false. It returns resourceAssembly when
	/// args.Name equals an entry in resourceNames exactly (ordinal, case-sensitive), and otherwise
	/// returns null.
	/// </summary>
	private static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
	{
		if (!resourcesLoaded)
		{
			LoadResources();
		}
		string name = args.Name;
		int i = 0;
		while (i < ResourceLoader.resourceNames.Length)
		{
			if (ResourceLoader.resourceNames[i] == name)
			{
				return ResourceLoader.resourceAssembly;
			}
			i++;
		}
		return null;
	}

	/// <summary>
	/// For the assembly that owns the type resolved from a fixed metadata token, this returns its
	/// own resource names followed by resourceAssembly's, loading resources first if needed. Any
	/// other assembly's names pass through unchanged.
	/// </summary>
	internal static string[] GetManifestResourceNames(Assembly e)
	{
		if (e == Type.GetTypeFromHandle(TokenResolver.GetTypeHandle(33554634)).Assembly)
		{
			if (!resourcesLoaded)
			{
				LoadResources();
			}
			List<string> list = new List<string>();
			list.AddRange(e.GetManifestResourceNames());
			list.AddRange(resourceAssembly.GetManifestResourceNames());
			return list.ToArray();
		}
		return e.GetManifestResourceNames();
	}

	/// <summary>
	/// Each construction adds another ResourceResolve subscription, so construction goes through
	/// Initialize.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public ResourceLoader()
	{
		AppDomain.CurrentDomain.ResourceResolve += OnResourceResolve;
	}

	/// <summary>
	/// The initialized flag limits this to a single handler registration; later calls do nothing.
	/// </summary>
	internal static void Initialize()
	{
		if (!initialized)
		{
			initialized = true;
			new ResourceLoader();
		}
	}

	internal static Type GetTypeFromHandle(RuntimeTypeHandle e)
	{
		return Type.GetTypeFromHandle(e);
	}

	/// <summary>
	/// The object-typed wrappers from here on cast their arguments and make one call each. An
	/// argument of the wrong type throws InvalidCastException.
	/// </summary>
	internal static object GetResourceStream(object p0, object p1)
	{
		return ((Assembly)p0).GetManifestResourceStream((string)p1);
	}

	internal static object GetBaseStream(object p0)
	{
		return ((BinaryReader)p0).BaseStream;
	}

	internal static void SetPosition(object p0, long p1)
	{
		((Stream)p0).Position = p1;
	}

	internal static long GetLength(object p0)
	{
		return ((Stream)p0).Length;
	}

	internal static object ReadBytes(object p0, int p1)
	{
		return ((BinaryReader)p0).ReadBytes(p1);
	}

	/// <summary>
	/// Yields null when the data lacks the DeCm header at offset 0 or records a size of 0.
	/// </summary>
	internal static object DecompressResource(object p0)
	{
		return Decompressor.Decompress((byte[])p0);
	}

	internal static object LoadAssembly(object p0)
	{
		return Assembly.Load((byte[])p0);
	}

	internal static object GetAssemblyResourceNames(object p0)
	{
		return ((Assembly)p0).GetManifestResourceNames();
	}

	internal static bool AlwaysTrue()
	{
		return true;
	}

	internal static bool AlwaysFalse()
	{
		return false;
	}
}
