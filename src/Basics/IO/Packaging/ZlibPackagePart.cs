using System;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using Siemens.Automation.Basics.IO.Private;

namespace Siemens.Automation.Basics.IO.Packaging
{
    /// <summary>Represents a PackagePart inside an ZlibPackage.</summary>
    public sealed class ZlibPackagePart : PackagePart, IDisposable
    {
        /// <summary>PackagePart content type.</summary>
        private readonly string m_ContentType;

        /// <summary>Date and time of the last change of package.</summary>
        private readonly DateTime m_LastChangedTime;

        /// <summary>Part position in the package.</summary>
        private ZlibDllWrapper.UnzipFilePos m_Pos;

        /// <summary>Was the part position initialized.</summary>
        private bool m_PosInitialized;

        /// <summary>Zip "file" handle.</summary>
        private IntPtr m_ZipHandle;

        /// <summary>Part's description.</summary>
        private ZlibDllWrapper.ZipFileEntryInfo m_ZipPartInfo;

        /// <summary>Part comment.</summary>
        private readonly string m_Comment;

        /// <summary>Package file access.</summary>
        private FileAccess m_FileAccess;

        /// <summary>Zip stream.</summary>
        private ZipStream m_ZipStream;

        /// <summary>Initializes a new instance of the ZlibPackagePart class for an unexisting part (when creating new).</summary>
        /// <param name="container">Package that owns the part.</param>
        /// <param name="uri">URI of the part.</param>
        /// <param name="contentType">Content type.</param>
        /// <param name="compressionOption">CompressionOption.</param>
        internal ZlibPackagePart(ZlibPackage container, Uri uri, String contentType, CompressionOption compressionOption)
            : base(container, uri, contentType, compressionOption)
        {
            // Parts can be created only in a package opened for writing.
            if (container.FileOpenAccess == FileAccess.Read)
                throw new IOException("Unable to create a new package part for the read-only package.");

            Initialize(container);

            // The entry timestamp is taken when the part object is built, not when its data is
            // written.
            m_LastChangedTime = DateTime.UtcNow;
            m_ContentType = contentType;
            m_ZipPartInfo = new ZlibDllWrapper.ZipFileEntryInfo();
            m_ZipPartInfo.TmzDate = ZlibDllWrapper.CreateTmZip(m_LastChangedTime);
            m_Comment = String.Empty;
        }

        /// <summary>Initializes a new instance of the ZlibPackagePart class for an existing part (when reading).</summary>
        /// <param name="container">The container of the part.</param>
        /// <param name="uri">Uri of the part.</param>
        /// <param name="locatePart">Position zip to the file of the part.</param>
        internal ZlibPackagePart(ZlibPackage container, Uri uri, bool locatePart)
            : base(container, uri, "", CompressionOption.Normal)
        {
            // This constructor reads existing entries, so it only accepts a package opened
            // read-only.
            if (container.FileOpenAccess != FileAccess.Read)
                throw new IOException("Unable to open a part of a write only package for reading.");

            Initialize(container);
            // Locating moves the shared handle, so any entry still open on it is closed first.
            container.CloseCurrentPart();

            // When locatePart is false, the handle must already point at this part's entry.
            // InitializePos below caches whatever entry the handle points at.
            if (locatePart)
            {
                Locate();
            }

            if (!m_PosInitialized)
            {
                // Caching the position lets every later Locate jump straight to the entry instead
                // of searching by name.
                InitializePos();
            }

            m_LastChangedTime = DateTime.UtcNow;
            m_Comment = String.Empty;
        }

        /// <summary>Initializes a new container-based instance of the ZlibPackagePart class.</summary>
        /// <param name="container">Container.</param>
        /// <remarks>Used for constructing the root element.</remarks>
        internal ZlibPackagePart(ZlibPackage container)
            : base(container, null)
        {
            // Only the handle and access are set for the root part. Content type, entry info and
            // comment keep their defaults.
            Initialize(container);
        }

        /// <summary>Finalize.</summary>
        ~ZlibPackagePart()
        {
            // Dispose releases nothing. It only removes the object from finalization, and the
            // finalizer just calls it.
            Dispose();
        }

        #region IDisposable

        /// <summary>Dispose.</summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable

        #region PackagePart

        /// <summary>Returns the stream containing the content of the part.</summary>
        /// <param name="mode">FileMode.</param>
        /// <param name="access">FileAccess.</param>
        /// <returns>Part content stream.</returns>
        protected override Stream GetStreamCore(FileMode mode, FileAccess access)
        {
            // Zero means no access flags were given. The package's own access is then used, which
            // is the only direction its parts allow.
            if (access == 0)
                access = m_FileAccess;

            // A read-only package hands out only Read streams.
            if (access != FileAccess.Read && m_FileAccess == FileAccess.Read)
                throw new IOException("Invalid FileAccess. The package is read-only.");

            // Any package not opened for Read refuses Read streams, so each part stream goes in
            // exactly one direction.
            if (access == FileAccess.Read && m_FileAccess != FileAccess.Read)
                throw new IOException("Invalid FileAccess. Writing should be allowed since the package is write-only.");

            // Reading accepts only Open or OpenOrCreate. Create, CreateNew, Truncate and Append
            // are rejected.
            if (access == FileAccess.Read && mode != FileMode.Open && mode != FileMode.OpenOrCreate)
                throw new IOException("Invalid FileMode. The package is read-only.");

            int errorCode;

            ZlibPackage container = (ZlibPackage) Package;
            string password = container.Password;

            if (access == FileAccess.Read)
            {
                // According to ZLib this must be done before opening a zip entry.
                container.CloseCurrentPart();

                // The zip handle is shared by every part of the package, so another part may have
                // moved it. Locate moves it back to this part's entry before the entry is opened.
                Locate();

                if (String.IsNullOrEmpty(password))
                {
                    errorCode = ZlibDllWrapper.UnzOpenCurrentFile(m_ZipHandle);
                }
                else
                {
                    errorCode = ZlibDllWrapper.UnzOpenCurrentFile(m_ZipHandle, password);
                }

                // Recording this part as current lets the next part that opens a stream close this
                // entry first through CloseCurrentPart.
                container.SetCurrentPart(this);
            }
            else
            {
                // Opening a new entry closes the one open on the shared handle, so that part's
                // stream is invalidated first.
                container.CloseCurrentPart();

                byte[] contentType = ZlibDllWrapper.StringToByteArray(m_ContentType);

                if (String.IsNullOrEmpty(password))
                {
                    // The entry name is the URI unescaped with leading '.' and '/' removed, so
                    // "/docs/a%20b.xml" becomes "docs/a b.xml". Locate applies the same transform,
                    // so the written name matches the lookup. NotCompressed stores the data with
                    // method 0; every other option deflates at the default level.
                    errorCode = ZlibDllWrapper.ZipOpenNewFileInZip(m_ZipHandle, Uri.UnescapeDataString(Uri.OriginalString).TrimStart('.', '/')
                                                                 , ref m_ZipPartInfo
                                                                 , contentType
                                                                 , 0
                                                                 , null
                                                                 , 0
                                                                 , m_Comment
                                                                 , /*compression_method = */ CompressionOption == CompressionOption.NotCompressed ? 0 : ZlibDllWrapper.Z_DEFLATED
                                                                 , ZlibDllWrapper.Z_DEFAULT_COMPRESSION
                                                                 );
                }
                else
                {
                    // This is the same call as above with the password added, so a
                    // password-protected package also encrypts every entry written to it.
                    errorCode = ZlibDllWrapper.ZipOpenNewFileInZip(m_ZipHandle, Uri.UnescapeDataString(Uri.OriginalString).TrimStart('.', '/')
                                                                 , ref m_ZipPartInfo
                                                                 , contentType
                                                                 , 0
                                                                 , null
                                                                 , 0
                                                                 , m_Comment
                                                                 , /*compression_method = */ CompressionOption == CompressionOption.NotCompressed ? 0 : ZlibDllWrapper.Z_DEFLATED
                                                                 , ZlibDllWrapper.Z_DEFAULT_COMPRESSION
                                                                 , 0
                                                                 , -15
                                                                 , 8
                                                                 , 0
                                                                 , password
                                                                 , 0
                                                                 );
                }

                container.SetCurrentPart(this);
            }

            // Only negative codes are failures. Zero and positive results let the stream be
            // created.
            if (errorCode < 0)
                throw new IOException("Unable to open a zip part stream.");

            // Each call replaces the held stream, so InvalidateStream reaches only the stream
            // returned last.
            m_ZipStream = new ZipStream(m_ZipHandle, access != FileAccess.Read);
            return m_ZipStream;
        }

        /// <summary>When overridden in a derived class, returns the media type of the part's content.</summary>
        /// <returns>Part content type.</returns>
        protected override string GetContentTypeCore()
        {
            return m_ContentType;
        }

        #endregion PackagePart

        /// <summary>The package was closed, make sure no access is possible after close.</summary>
        internal void InvalidateStream()
        {
            // The stream is null until GetStreamCore has run once.
            if (m_ZipStream != null)
            {
                m_ZipStream.Invalidate();
            }
        }

        //-------------------------------------------------------------------------------------

        #region private

        #region Locate, ...

        /// <summary>Locates the part.</summary>
        private void Locate()
        {
            int errorCode;

            // The cached position is preferred. The first lookup searches by the same name that is
            // written on creation.
            if (m_PosInitialized)
                errorCode = ZlibDllWrapper.UnzGoToFilePos(m_ZipHandle, ref m_Pos);
            else
                errorCode = ZlibDllWrapper.UnzLocateFile(m_ZipHandle, Uri.UnescapeDataString(Uri.OriginalString).TrimStart('.', '/'), 0);

            if (errorCode < 0)
                throw new InvalidOperationException("Could not locate the package part.");
        }

        /// <summary>Initializes the current package part position.</summary>
        private void InitializePos()
        {
            m_Pos = new ZlibDllWrapper.UnzipFilePos();

            // This reads the position of the entry the handle currently points at. Call it only
            // right after Locate, or when the caller has positioned the handle.
            int errorCode = ZlibDllWrapper.UnzGetFilePos(m_ZipHandle, ref m_Pos);
            if (errorCode < 0)
                throw new InvalidOperationException("Could not read the part's position.");

            // This is set only after a successful read, so a failed read leaves the name lookup as
            // the fallback in Locate.
            m_PosInitialized = true;
        }

        #endregion Locate, ...

        #region Initialize

        /// <summary>Initializes the class.</summary>
        /// <param name="container">Container.</param>
        private void Initialize(ZlibPackage container)
        {
            // The handle belongs to the package and is shared by all its parts. This part only
            // borrows it.
            m_ZipHandle = container.ObjectHandle;
            m_FileAccess = container.FileOpenAccess;
        }

        #endregion Initialize

        //-------------------------------------------------------------------------------------

        #region ZipStream

        /// <summary>Represents one package part that is inside of a package.</summary>
        private sealed class ZipStream : Stream
        {
            /// <summary>If true, writing into the stream is enabled, otherwise only reading is allowed.</summary>
            private readonly bool m_Writing;

            /// <summary>Contains the current position in the stream.</summary>
            private long m_Position;

            /// <summary>Zip "file" handle.</summary>
            private readonly IntPtr m_ZipHandle;

            /// <summary>Specifies that the cursor is outside of this part and the methods Read and Write should throw an exception.</summary>
            private bool m_Invalid;

            /// <summary>
            /// The stream borrows the package handle and reads or writes whichever entry is
            /// currently open on it.
            /// </summary>
            internal ZipStream(IntPtr zipHandle, bool writing)
            {
                m_ZipHandle = zipHandle;
                m_Writing = writing;
                m_Position = 0;
                m_Invalid = false;
            }

            #region Stream

            /// <summary>When overridden in a derived class, gets a value indicating whether the current stream supports reading.</summary>
            /// <returns>true if the stream supports reading; otherwise, false.</returns>
            public override bool CanRead
            {
                // After Invalidate both CanRead and CanWrite report false.
                get { return !m_Writing && !m_Invalid; }
            }

            /// <summary>When overridden in a derived class, gets a value indicating whether the current stream supports seeking (always false).</summary>
            /// <returns>true if the stream supports seeking; otherwise, false.</returns>
            public override bool CanSeek
            {
                get { return false; }
            }

            /// <summary>When overridden in a derived class, gets a value indicating whether the current stream supports writing.</summary>
            /// <returns>true if the stream supports writing; otherwise, false.</returns>
            public override bool CanWrite
            {
                get { return m_Writing && !m_Invalid; }
            }

            /// <summary>When overridden in a derived class, gets the length in bytes of the stream.</summary>
            /// <returns>A long value representing the length of the stream in bytes.</returns>
            public override long Length
            {
                get { throw new NotSupportedException("The property Length is not supported."); }
            }

            /// <summary>When overridden in a derived class, gets or sets the position within the current stream (setting it is not supported).</summary>
            /// <returns>The current position within the stream.</returns>
            public override long Position
            {
                get
                {
                    if (m_Invalid)
                        throw new InvalidOperationException("ZipStream is invalidated, because current cursor position is outside of the part.");

                    return m_Position;
                }

                set { throw new NotSupportedException("The property Position cannot be set."); }
            }

            /// <summary>When overridden in a derived class, clears all buffers for this stream and causes any buffered data to be written to the underlying device.</summary>
            public override void Flush()
            {
                // Nothing is buffered here, so Flush only reports invalidation.
                if (m_Invalid)
                    throw new InvalidOperationException("ZipStream is invalidated, because current cursor position is outside of the part.");
            }

            /// <summary>When overridden in a derived class, sets the position within the current stream to the specified value (not supported).</summary>
            /// <param name="offset">The new position within the stream. This is relative to the loc parameter, and can be positive or negative.</param>
            /// <param name="origin">Defines the sequence, from which the offset will be devaluated. This can be Begin, Current or End value.</param>
            /// <returns>The new position within the stream. This is relative to the loc parameter, and can be positive or negative.</returns>
            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException("The method Seek() is not supported.");
            }

            /// <summary>When overridden in a derived class, sets the length of the current stream (not supported).</summary>
            /// <param name="value">The desired length of the current stream in bytes.</param>
            public override void SetLength(long value)
            {
                throw new NotSupportedException("The method SetLength() is not supported.");
            }

            /// <summary>When overridden in a derived class, reads a sequence of bytes from the current stream and advances the position within the stream by the number of bytes read.</summary>
            /// <param name="array">The buffer to read the data in.</param>
            /// <param name="offset">The index, where to apply the offset needs to be regarded in the array parameter.</param>
            /// <param name="count">Maximal capacity return by this method.</param>
            /// <returns>The position within the current stream.</returns>
            public override int Read(byte[] array, int offset, int count)
            {
                if (m_Invalid)
                    throw new InvalidOperationException("ZipStream is invalidated, because current cursor position is outside of the part.");

                if (m_Writing)
                    throw new IOException("The method Read() cannot be called on a write only stream.");

                if (array == null)
                    throw new ArgumentNullException("array");

                if (offset < 0)
                    throw new ArgumentOutOfRangeException("offset", "Offset should be not less than 0.");

                if (count < 0)
                    throw new ArgumentOutOfRangeException("count", "Count should be not less than 0.");

                // The offset must lie inside the array even when count is 0, so Read on an empty
                // array with offset 0 throws instead of returning 0.
                if (array.Length <= offset)
                    throw new ArgumentException("The offset is greater or equal to the length", "offset");

                // For an array of 10 bytes and offset 4, count may be at most 6.
                if (array.Length < offset + count)
                    throw new ArgumentException("There are less than " + count + " bytes till the end of stream.", "count");

                if (count == 0)
                {
                    return 0;
                }

                // The native call always fills from index 0, so data goes into a fresh buffer and
                // is then copied to the caller's offset. This costs one allocation per call.
                var arrayTmp = new byte[count];

                // The return value doubles as a byte count. A positive value is the number of
                // bytes read, zero is the end of the entry, and a negative value is an error.
                int errorCode = ZlibDllWrapper.UnzReadCurrentFile(m_ZipHandle, arrayTmp, (uint) count);
                if (errorCode > 0)
                {
                    Array.Copy(arrayTmp, 0, array, offset, errorCode);
                    m_Position += errorCode;
                }

                // Problems with the data or its checksum throw InvalidDataException. Other
                // failures throw IOException.
                if (errorCode < 0)
                    switch (errorCode)
                    {
                        case ZlibDllWrapper.UNZ_ERRNO:
                            throw new IOException("Unspecified IO error while reading.");
                        case ZlibDllWrapper.Z_STREAM_ERROR:
                            throw new IOException("Stream error while decompresing.");
                        case ZlibDllWrapper.Z_DATA_ERROR:
                            throw new InvalidDataException("Data error while decompresing.");
                        case ZlibDllWrapper.Z_MEM_ERROR:
                            throw new IOException("Memory error while decompresing.");
                        case ZlibDllWrapper.Z_BUF_ERROR:
                            throw new IOException("Buffer error while decompresing.");
                        case ZlibDllWrapper.Z_VERSION_ERROR:
                            throw new IOException("Buffer error while decompresing.");
                        case ZlibDllWrapper.UNZ_END_OF_LIST_OF_FILE:
                            throw new InvalidDataException("Unexpected end of file list.");
                        case -102:
                            throw new InvalidDataException("Missing data or invalid data format.");
                        case -103:
                            throw new InvalidDataException("Invalid zip file format.");
                        case ZlibDllWrapper.UNZ_INTERNALERROR:
                            throw new IOException("Internal error while reading.");
                        case ZlibDllWrapper.UNZ_CRCERROR:
                            throw new InvalidDataException("Invalid check sum while reading.");
                        default:
                            throw new IOException("Unspecified error while reading.");
                    }

                // Only zero or the number of bytes copied reach this point.
                return errorCode;
            }

            /// <summary>When overridden in a derived class, writes a sequence of bytes to the current stream and advances the current position within this stream by the number of bytes written. </summary>
            /// <param name="array">The buffer containing data to write into the stream.</param>
            /// <param name="offset">The index, where to apply the offset needs to be regarded in the array parameter.</param>
            /// <param name="count">Count indicates the number of bytes, that will be written.</param>
            public override void Write(byte[] array, int offset, int count)
            {
                if (m_Invalid)
                    throw new InvalidOperationException("ZipStream is invalidated, because current cursor position is outside of the part.");

                if (!m_Writing)
                    throw new IOException("The method Write() cannot be called on a read only stream.");

                if (array == null)
                    throw new ArgumentNullException("array");

                if (offset < 0)
                    throw new ArgumentOutOfRangeException("offset", "Offset should be not less than 0.");

                if (count < 0)
                    throw new ArgumentOutOfRangeException("count", "Count should be not less than 0.");

                if (array.Length <= offset)
                    throw new ArgumentException("The offset is greater or equal to the length", "offset");

                if (array.Length < offset + count)
                    throw new ArgumentException("There are less than " + count + " bytes till the end of stream.", "count");

                if (count == 0)
                {
                    return;
                }

                // The caller's slice is copied so the native call receives a buffer that starts at
                // index 0.
                var arrayTmp = new byte[count];
                Array.Copy(array, offset, arrayTmp, 0, count);

                // Any non-negative code means the write succeeded. No partial count is reported,
                // since Write returns nothing.
                int errorCode = ZlibDllWrapper.ZipWriteInFileInZip(m_ZipHandle, arrayTmp, (uint) count);

                if (errorCode > -1)
                {
                    m_Position += count;
                    return;
                }

                switch (errorCode)
                {
                    case ZlibDllWrapper.UNZ_ERRNO:
                        throw new IOException("Unspecified IO error while writing.");
                    case ZlibDllWrapper.Z_STREAM_ERROR:
                        throw new IOException("Stream error while compresing.");
                    case ZlibDllWrapper.Z_DATA_ERROR:
                        throw new InvalidDataException("Data error while compresing.");
                    case ZlibDllWrapper.Z_MEM_ERROR:
                        throw new IOException("Memory error while compresing.");
                    case ZlibDllWrapper.Z_BUF_ERROR:
                        throw new IOException("Buffer error while compresing.");
                    case ZlibDllWrapper.Z_VERSION_ERROR:
                        throw new IOException("Buffer error while compresing.");
                    case -102:
                        throw new InvalidDataException("Missing data or invalid data format.");
                    case -103:
                        throw new InvalidDataException("Invalid zip file format.");
                    case ZlibDllWrapper.UNZ_INTERNALERROR:
                        throw new IOException("Internal error while writing.");
                    default:
                        throw new IOException("Unspecified error while writing.");
                }
            }

            /// <summary>Makes sure no access is possible after this stream is closed.</summary>
            internal void Invalidate()
            {
                // This is set when the package closes or another entry is opened on the handle.
                // After it, Read, Write, Flush and Position throw InvalidOperationException.
                m_Invalid = true;
            }

            #endregion Stream
        }

        #endregion ZipStream

        #endregion
    }
}
