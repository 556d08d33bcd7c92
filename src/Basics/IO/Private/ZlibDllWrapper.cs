using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Siemens.Automation.Basics.IO.Private
{
	/// <summary>
	/// P/Invoke surface over a zlib/minizip build, plus helpers that adapt managed streams, dates
	/// and strings to it.
	/// </summary>
	internal static class ZlibDllWrapper
	{
		/// <summary>
		/// The values are passed straight to deflateInit_ as the level. -1 lets zlib choose its
		/// default.
		/// </summary>
		internal enum CompressionLevel : int
		{
			Default = -1,
			NoCompression = 0,
			TimeOptimized = 1,
			SizeOptimized = 9,
		}


		/// <summary>
		/// The values are the zlib flush codes passed as the int flush argument of deflate and
		/// inflate.
		/// </summary>
		internal enum CompressionFlush : int
		{
			NoFlush = 0,
			Partial = 1,
			Sync = 2,
			Full = 3,
			Finish = 4,
			Block = 5
		};


		/// <summary>zlib's return codes that the part streams tell apart.</summary>
		internal const int Z_STREAM_ERROR = -2;
		internal const int Z_DATA_ERROR = -3;
		internal const int Z_MEM_ERROR = -4;
		internal const int Z_BUF_ERROR = -5;
		internal const int Z_VERSION_ERROR = -6;

		/// <summary>minizip's unzip return codes.</summary>
		internal const int UNZ_ERRNO = -1;
		internal const int UNZ_END_OF_LIST_OF_FILE = -100;
		internal const int UNZ_INTERNALERROR = -104;
		internal const int UNZ_CRCERROR = -105;

		/// <summary>The deflate compression method, and zlib's default level.</summary>
		internal const int Z_DEFLATED = 8;
		internal const int Z_DEFAULT_COMPRESSION = -1;


		internal struct UnzipFilePos
		{
			public uint PosInZipDirectory;
			public uint NumOfFile;
		}

		internal struct UnzipFileInfo
		{
			public ulong Version;                     /* version made by                 2 bytes */
			public ulong VersionNeeded;               /* version needed to extract       2 bytes */
			public ulong Flag;                        /* general purpose bit flag        2 bytes */
			public ulong CompressionMethod;           /* compression method              2 bytes */
			public ulong DosDate;                     /* last mod file date in Dos fmt   4 bytes */
			public ulong Crc;                         /* crc-32                          4 bytes */
			public ulong CompressedSize;              /* compressed size                 4 bytes */
			public ulong UncompressedSize;            /* uncompressed size               4 bytes */
			public ulong SizeFilename;                /* filename length                 2 bytes */
			public ulong SizeFileExtra;               /* extra field length              2 bytes */
			public ulong SizeFileComment;             /* file comment length             2 bytes */

			public ulong DiskNumStart;                /* disk number start               2 bytes */
			public ulong InternalFa;                  /* internal file attributes        2 bytes */
			public ulong ExternalFa;                  /* external file attributes        4 bytes */
		}

		/// <summary>
		/// Layout follows z_stream field for field, and the struct is passed by ref. NextIn and
		/// NextOut must point at pinned memory for as long as a call uses them.
		/// </summary>
		internal struct ZStream
		{
			public IntPtr NextIn;  /* next input byte */
			public uint AvailIn;  /* number of bytes available at NextIn */
			public uint TotalIn;  /* total nb of input Bytes read so far */
			public IntPtr NextOut; /* next output byte should be put there */
			public uint AvailOut; /* remaining free space at NextOut */
			public uint TotalOut; /* total nb of bytes output so far */
			public IntPtr Msg;     /* last error message, NULL if no error */
			public IntPtr State;   /* not visible by applications */
			public IntPtr Zalloc;  /* used to allocate the internal state */
			public IntPtr Zfree;   /* used to free the internal state */
			public IntPtr Opaque;  /* private data object passed to zalloc and zfree */
			public int DataType;  /* best guess about the data type: binary or text */
			public uint Adler;    /* adler32 value of the uncompressed data */
			public uint Reserved; /* reserved for future use */
		}


		internal struct ZipFileEntryInfo
		{
			public TmZip TmzDate;              /* date in understandable format           */
			public uint DosDate;              /* if dos_date = 0 tmu_date is used        */
			public uint InternalFileAttribute; /* Internal file attributes      2 bytes   */
			public uint ExternalFileAttribute; /* External file attributes      4 bytes   */
		}

		internal struct TmZip
		{
			public uint Sec; /* Seconds after the minute - [0, 59] */
			public uint Min; /* minutes after the hour - [0, 59] */
			public uint Hour; /* hours since midnight - [0, 23] */
			public uint Mday; /* day of the month - [1, 31] */
			public uint Mon; /* months since January - [0, 11] */
			public uint Year; /* years - [1980 - 2107] */
		}


		internal struct ZlibFileFunc
		{
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			private delegate IntPtr OpenFileFunc(IntPtr opaque,
				[In]
				[MarshalAs(UnmanagedType.LPStr)]
				string filename,
				int mode);

			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			private delegate int ReadFileFunc(IntPtr opaque,
				string filename,
				[Out]
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]
				byte[] buf,
				int size);

			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			private delegate int WriteFileFunc(IntPtr opaque,
				[In]
				[MarshalAs(UnmanagedType.LPStr)]
				string filename,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]
				byte[] buf,
				int size);

			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			private delegate int CloseFileFunc(IntPtr opaque,
				[In]
				[MarshalAs(UnmanagedType.LPStr)]
				string filename);

			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			private delegate Int64 SeekFileFunc(IntPtr opaque,
				[In]
				[MarshalAs(UnmanagedType.LPStr)]
				string filename,
				int offset,
				int origin);

			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			private delegate Int64 TellFileFunc(IntPtr opaque,
				[In]
				[MarshalAs(UnmanagedType.LPStr)]
				string filename);

			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			private delegate int TesterrorFileFunc(IntPtr opaque,
				[In]
				[MarshalAs(UnmanagedType.LPStr)]
				string filename);

			private OpenFileFunc m_ZOpenFile;
			private ReadFileFunc m_ZReadFile;
			private WriteFileFunc m_ZWriteFile;
			private TellFileFunc m_ZTellFile;
			private SeekFileFunc m_ZSeekFile;
			private CloseFileFunc m_ZCloseFile;
			private TesterrorFileFunc m_ZErrorFile;
			private IntPtr m_Opaque;


			/// <summary>
			/// Call this only after the native archive is closed, because it unpins the handle that
			/// StreamOpen gave out.
			/// </summary>
			public void Free()
			{
				// The StreamFunctions object is reached through a delegate's Target, because a
				// field of its type can't be marshalled with the native table.
				if (this.m_ZReadFile != null)
				{
					((StreamFunctions)this.m_ZReadFile.Target).Dispose();
				}
			}

			/// <summary>
			/// Field order mirrors minizip's file-function table (open, read, write, tell, seek,
			/// close, testerror, opaque), because the struct is passed by ref to zipOpen2 and
			/// unzOpen2. Reordering or adding fields breaks the native layout. The caller must keep
			/// this struct, and so the delegates, alive until the archive handle is closed, or the
			/// native side calls into collected delegates.
			/// </summary>
			public ZlibFileFunc(Stream stream)
			{
				var streamFunctions = new StreamFunctions(stream);

				m_Opaque = IntPtr.Zero;
				m_ZOpenFile = streamFunctions.StreamOpen;
				m_ZReadFile = streamFunctions.StreamRead;
				m_ZWriteFile = streamFunctions.StreamWrite;
				m_ZTellFile = streamFunctions.StreamTell;
				m_ZSeekFile = streamFunctions.StreamSeek;
				m_ZErrorFile = StreamFunctions.StreamError;
				m_ZCloseFile = StreamFunctions.StreamClose;
			}

			/// <summary>
			/// This class holds the Stream the native callbacks read, write and seek on. Those
			/// callbacks assume the stream is readable or writable and seekable, as required.
			/// </summary>
			private sealed class StreamFunctions
			{
				private readonly Stream m_Stream;

				private GCHandle m_Handle;

				public StreamFunctions(Stream stream)
				{
					this.m_Stream = stream;
				}


				public IntPtr StreamOpen(IntPtr opaque,
					string filename,
					int mode)
				{
					// The native layer only needs a non-null handle back, so the file name itself
					// is pinned and its address returned. The pin is released in Dispose, which
					// Free reaches.
					this.m_Handle = GCHandle.Alloc(filename, GCHandleType.Pinned);
					return this.m_Handle.AddrOfPinnedObject();
				}


				public int StreamRead(IntPtr opaque,
					string filename,
					[Out]
                [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]
                byte[] buffer,
					int size)
				{
					// This may return fewer than size bytes, and 0 at end of stream. The native
					// reader takes the count as is.
					return this.m_Stream.Read(buffer, 0, size);
				}

				public int StreamWrite(IntPtr opaque,
					string filename,
					[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]
				byte[] buf,
					int size)
				{
					// The full size is reported as written, since Stream.Write either writes
					// everything or throws.
					this.m_Stream.Write(buf, 0, size);
					return size;
				}

				public Int64 StreamTell(IntPtr opaque,
					string filename)
				{
					return this.m_Stream.Position;
				}

				public Int64 StreamSeek(IntPtr opaque,
					string filename,
					int offset,
					int origin)
				{
					var seekOrigin = (SeekOrigin)origin;

					switch (seekOrigin)
					{
						case SeekOrigin.Begin:
							// Each case returns 0 on success and -1 otherwise, which is the
							// convention the native side expects, not the new position. SeekOrigin
							// values 0, 1 and 2 line up with the C SET, CUR and END origins, so
							// the raw int can be cast directly.
							return (this.m_Stream.Seek(offset, seekOrigin) == offset ? 0 : -1);

						case SeekOrigin.Current:
							// The expected position is taken before seeking, since Seek moves
							// Position. For example, Position 100 with offset -20 must land on 80.
							var index = this.m_Stream.Position + offset;
							return (index == this.m_Stream.Seek(offset, seekOrigin) ? 0 : -1);

						case SeekOrigin.End:
							// After seeking from the end, the new position minus the offset must
							// equal Length. For example, Length 500 with offset -22 gives 478, and
							// 478 - (-22) = 500.
							return this.m_Stream.Seek(offset, seekOrigin) - offset == this.m_Stream.Length ? 0 : -1;

						default:
							return -1;
					}
				}

				/// <summary>
				/// Closing is a no-op, so the stream's lifetime stays with the caller.
				/// </summary>
				public static int StreamClose(IntPtr opaque,
					string filename)
				{
					return 0;
				}

				public static int StreamError(IntPtr opaque,
					string filename)
				{
					return 0;
				}


				public void Dispose()
				{
					if (this.m_Handle.IsAllocated)
					{
						this.m_Handle.Free();
					}
				}
			}
		}



		[DllImport("zlibwapi-tia.dll", EntryPoint = "deflateInit_")]
		public static extern int DeflateInit(ref ZStream sz, int level, IntPtr vs, int size);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "inflateInit_")]
		public static extern int InflateInit(ref ZStream sz, IntPtr vs, int size);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "zlibVersion")]
		public static extern IntPtr ZlibVersion();

		[DllImport("zlibwapi-tia.dll", EntryPoint = "deflateSetDictionary")]
		public static extern int DeflateSetDictionary(ref ZStream sz,
			[In]
			[MarshalAs(UnmanagedType.LPStr)]
			string dictionary, uint size);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "inflateSetDictionary")]
		public static extern int InflateSetDictionary(ref ZStream sz,
			[In]
			[MarshalAs(UnmanagedType.LPStr)]
			string dictionary, uint size);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "deflate")]
		public static extern int Deflate(ref ZStream sz, int flush);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "inflate")]
		public static extern int Inflate(ref ZStream sz, int flush);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "deflateEnd")]
		public static extern int DeflateEnd(ref ZStream sz);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "inflateEnd")]
		public static extern int InflateEnd(ref ZStream sz);



		[DllImport("zlibwapi-tia.dll", EntryPoint = "zipOpen")]
		public static extern IntPtr ZipOpen(
			[In]
			[MarshalAs(UnmanagedType.LPStr)]
			string fileName,
			int append);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "zipOpen2")]
		public static extern IntPtr ZipOpen(
			[In]
			[MarshalAs(UnmanagedType.LPStr)]
			string fileName,
			int append,
			IntPtr globalComment,
			ref ZlibFileFunc fileFunctions);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "zipOpenNewFileInZip")]
		public static extern int ZipOpenNewFileInZip(IntPtr handle,
			[In]
			[MarshalAs(UnmanagedType.LPStr)]
			string entryName,
			ref ZipFileEntryInfo entryInfoPtr,
			byte[] extraField,
			uint extraFieldLength,
			byte[] extraFieldGlobal,
			uint extraFieldGlobalLength,
			[In]
			[MarshalAs(UnmanagedType.LPStr)]
			string comment,
			int method,
			int level);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "zipOpenNewFileInZip3")]
		public static extern int ZipOpenNewFileInZip(IntPtr handle,
			string entryName,
			ref ZipFileEntryInfo entryInfoPtr,
			byte[] extraField,
			uint extraFieldLength,
			byte[] extraFieldGlobal,
			uint extraFieldGlobalLength,
			[In]
			[MarshalAs(UnmanagedType.LPStr)]
			string comment,
			int method,
			int level,
			int raw,
			int windowBits,
			int memLevel,
			int strategy,
			[In]
			[MarshalAs(UnmanagedType.LPStr)]
			string password,
			uint crc);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "zipWriteInFileInZip")]
		public static extern int ZipWriteInFileInZip(IntPtr handle, byte[] buffer, uint count);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "zipCloseFileInZip")]
		public static extern int ZipCloseFileInZip(IntPtr handle);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "zipClose")]
		public static extern int ZipClose(IntPtr handle,
			[In]
			[MarshalAs(UnmanagedType.LPStr)]
			string comment);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "unzOpen")]
		public static extern IntPtr UnzOpen([In]
			[MarshalAs(UnmanagedType.LPStr)]
			string fileName);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "unzOpen2")]
		public static extern IntPtr UnzOpen([In]
			[MarshalAs(UnmanagedType.LPStr)]
			string fileName, ref ZlibFileFunc fileFunctions);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "unzLocateFile")]
		public static extern int UnzLocateFile(IntPtr handle,
			[In]
			[MarshalAs(UnmanagedType.LPStr)]
			string entryName,
			int caseSensitivity);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "unzOpenCurrentFile")]
		public static extern int UnzOpenCurrentFile(IntPtr handle);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "unzOpenCurrentFilePassword")]
		public static extern int UnzOpenCurrentFile(IntPtr handle,
			[In]
			[MarshalAs(UnmanagedType.LPStr)]
			string password);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "unzCloseCurrentFile")]
		public static extern int UnzCloseCurrentFile(IntPtr handle);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "unzReadCurrentFile")]
		public static extern int UnzReadCurrentFile(IntPtr handle, byte[] buffer, uint count);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "unzClose")]
		public static extern int UnzClose(IntPtr handle);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "unzGoToFirstFile")]
		public static extern int UnzGoToFirstFile(IntPtr handle);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "unzGoToNextFile")]
		public static extern int UnzGoToNextFile(IntPtr handle);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "unzGoToFilePos")]
		public static extern int UnzGoToFilePos(IntPtr handle, ref UnzipFilePos filePos);

		[DllImport("zlibwapi-tia.dll", EntryPoint = "unzGetFilePos")]
		public static extern int UnzGetFilePos(IntPtr handle, ref UnzipFilePos filePos);


		[DllImport("zlibwapi-tia.dll", EntryPoint = "unzGetCurrentFileInfo")]
		public static extern int UnzGetCurrentFileInfo(IntPtr handle,
			IntPtr fileInfo,
			sbyte[] fileName,
			uint fileNameBufferSize,
			IntPtr extraField,
			uint extraFieldBufferSize,
			IntPtr comment,
			uint commentBufferSize);



		internal static TmZip CreateTmZip(DateTime date)
		{
			return new TmZip
				{
					Sec = (uint)date.Second,
					Min = (uint)date.Minute,
					Hour = (uint)date.Hour,
					Mday = (uint)date.Day,
					Mon = (uint)(date.Month - 1),
					Year = (uint)date.Year
				};
		}


		/// <summary>
		/// The handle must be a pinned array of at least length bytes. TotalOut is cleared so it
		/// counts only bytes written into this buffer since the reset.
		/// </summary>
		public static void ResetOutputBuffer(ref ZStream sz, GCHandle handle, uint length)
		{
			sz.TotalOut = 0;
			sz.AvailOut = length;
			sz.NextOut = handle.AddrOfPinnedObject();
		}

		/// <summary>
		/// The same rule applies to input: the handle must be pinned and hold at least length
		/// bytes. TotalIn then counts bytes consumed from this buffer alone.
		/// </summary>
		public static void ResetInputBuffer(ref ZStream sz, GCHandle handle, uint length)
		{
			sz.TotalIn = 0;
			sz.AvailIn = length;
			sz.NextIn = handle.AddrOfPinnedObject();
		}


		/// <summary>
		/// Any other negative code is turned into InvalidDataException with a readable message.
		/// </summary>
		public static void Validate(int retVal)
		{
			// Z_BUF_ERROR is zlib's buffer error, meaning no progress was possible with the current
			// buffers. It is left to the caller as a retry condition rather than thrown. Zero and
			// positive codes, such as stream end, also pass.
			if ((retVal < 0) && (retVal != Z_BUF_ERROR))
			{
				string message;
				switch (retVal)
				{
					case Z_STREAM_ERROR:
						message = "A stream error during decompression."; break;
					case Z_DATA_ERROR:
						message = "A data error during decompression."; break;
					case Z_MEM_ERROR:
						message = "A memory error during decompression."; break;
					case Z_VERSION_ERROR:
						message = "A version error during decompression."; break;
					case -7:
						message = "A dictionary is needed but missing."; break;
					default:
						message = "An unspecified error during decompression.";
						break;
				}

				throw new InvalidDataException(message);
			}
		}


		/// <summary>
		/// Each char is truncated to its low byte, so only Latin-1 text round-trips. For example,
		/// U+00C4 becomes 0xC4, while U+0141 becomes 0x41.
		/// </summary>
		internal static byte[] StringToByteArray(string s)
		{
			int length = s.Length;
			var byteArray = new byte[length];

			for (int i = 0; i < length; i++)
			{
				byteArray[i] = (byte)s[i];
			}

			return byteArray;
		}

		/// <summary>
		/// The bytes are read as a C string and stop at the first zero. For example, {0x41, 0x42,
		/// 0x00, 0x43} yields "AB". The StringBuilder starts with the array length as its capacity,
		/// which is enough because at most length chars are appended.
		/// </summary>
		internal static string ByteArrayToString(byte[] array)
		{
			int length = array.Length;
			var sb = new StringBuilder(length);

			for (int i = 0; i < length; ++i)
			{
				char val = (char)array[i];

				if (val == 0)
					break;

				sb.Append(val);
			}

			return sb.ToString();
		}


		/// <summary>
		/// This follows the same zero-terminated rule as ByteArrayToString, for the sbyte name
		/// buffer filled by unzGetCurrentFileInfo. Each byte is read unsigned, as a Latin-1 character.
		/// </summary>
		internal static string SByteArrayToString(sbyte[] array)
		{
			int length = array.Length;
			var sb = new StringBuilder(length);

			for (int i = 0; i < length; ++i)
			{
				char val = (char)(byte)array[i];

				if (val == 0)
					break;

				sb.Append(val);
			}

			return sb.ToString();
		}

	}
}
