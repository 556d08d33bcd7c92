using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using Siemens.Automation.Basics.IO.Private;

namespace Siemens.Automation.Basics.IO.Packaging
{
    /// <summary>Represents a Package stored as a zip archive, read or written through the native zlib/minizip library.</summary>
    public sealed class ZlibPackage : Package
    {
        /// <summary>File name handed to the native open call. The stream callbacks do not use it, but it must not be null.</summary>
        private const string StreamName = "ZlibPackage";

        /// <summary>Size of the buffer that receives an entry name.</summary>
        private const int EntryNameBufferSize = 1024;

        /// <summary>Stream callbacks of the native archive, kept alive until the archive is closed.</summary>
        private ZlibDllWrapper.ZlibFileFunc m_FileFunc;

        /// <summary>Native unzip handle (read access) or zip handle (other access), shared by all parts.</summary>
        private IntPtr m_ObjectHandle;

        /// <summary>The parts of the package, in archive order.</summary>
        private readonly List<ZlibPackagePart> m_Parts = new List<ZlibPackagePart>();

        /// <summary>Were the entries of the archive read into the parts.</summary>
        private bool m_PartsRead;

        /// <summary>The part whose entry is open on the handle.</summary>
        private ZlibPackagePart m_CurrentPart;

        /// <summary>Was the package disposed.</summary>
        private bool m_Disposed;

        /// <summary>Initializes a new instance of the ZlibPackage class over an opened stream.</summary>
        /// <param name="stream">Seekable stream holding the archive.</param>
        /// <param name="packageAccess">Read opens the archive in the stream; other access creates a new one.</param>
        private ZlibPackage(Stream stream, FileAccess packageAccess)
            : base(packageAccess)
        {
            m_FileFunc = new ZlibDllWrapper.ZlibFileFunc(stream);

            if (packageAccess == FileAccess.Read)
                m_ObjectHandle = ZlibDllWrapper.UnzOpen(StreamName, ref m_FileFunc);
            else
                m_ObjectHandle = ZlibDllWrapper.ZipOpen(StreamName, 0, IntPtr.Zero, ref m_FileFunc);

            if (m_ObjectHandle == IntPtr.Zero)
            {
                m_FileFunc.Free();
                throw new IOException("Unable to open the stream as a zip archive.");
            }
        }

        /// <summary>Opens a package on a stream.</summary>
        /// <param name="stream">Seekable stream holding the archive.</param>
        /// <param name="packageMode">FileMode.</param>
        /// <param name="packageAccess">Read opens the archive in the stream; other access creates a new one.</param>
        /// <returns>The package.</returns>
        public static new ZlibPackage Open(Stream stream, FileMode packageMode, FileAccess packageAccess)
        {
            return new ZlibPackage(stream, packageAccess);
        }

        /// <summary>Gets or sets the password of the parts; null or empty for none.</summary>
        public string Password { get; set; }

        /// <summary>Gets the native zip or unzip handle.</summary>
        internal IntPtr ObjectHandle
        {
            get { return m_ObjectHandle; }
        }

        /// <summary>Records the part whose entry was opened on the handle.</summary>
        /// <param name="part">The part.</param>
        internal void SetCurrentPart(ZlibPackagePart part)
        {
            m_CurrentPart = part;
        }

        /// <summary>Closes the entry open on the handle, so that the handle may move to another one.</summary>
        internal void CloseCurrentPart()
        {
            if (m_CurrentPart != null)
            {
                m_CurrentPart.InvalidateStream();
                if (FileOpenAccess == FileAccess.Read)
                    ZlibDllWrapper.UnzCloseCurrentFile(m_ObjectHandle);
                else
                    ZlibDllWrapper.ZipCloseFileInZip(m_ObjectHandle);

                m_CurrentPart = null;
            }
        }

        #region Package

        /// <summary>Creates a part, written when its stream is.</summary>
        /// <param name="partUri">URI of the part.</param>
        /// <param name="contentType">Content type.</param>
        /// <param name="compressionOption">CompressionOption.</param>
        /// <returns>The part.</returns>
        protected override PackagePart CreatePartCore(Uri partUri, string contentType, CompressionOption compressionOption)
        {
            var part = new ZlibPackagePart(this, partUri, contentType, compressionOption);
            m_Parts.Add(part);
            return part;
        }

        /// <summary>Not supported: an entry cannot be removed from a zip archive.</summary>
        /// <param name="partUri">URI of the part.</param>
        protected override void DeletePartCore(Uri partUri)
        {
            throw new NotSupportedException("Parts cannot be deleted from a zip package.");
        }

        /// <summary>Nothing is buffered: entries are written as their streams are, and the directory when the package closes.</summary>
        protected override void FlushCore()
        {
        }

        /// <summary>Returns the part with the given URI.</summary>
        /// <param name="partUri">URI of the part.</param>
        /// <returns>The part, or null when there is none.</returns>
        protected override PackagePart GetPartCore(Uri partUri)
        {
            foreach (var part in GetPartsCore())
            {
                if (part.Uri.OriginalString == partUri.OriginalString)
                    return part;
            }

            return null;
        }

        /// <summary>Returns the parts: the entries of the archive that are not directories, or the parts created.</summary>
        /// <returns>The parts.</returns>
        protected override PackagePart[] GetPartsCore()
        {
            if (FileOpenAccess == FileAccess.Read && !m_PartsRead)
            {
                m_PartsRead = true;
                CloseCurrentPart();

                int errorCode = ZlibDllWrapper.UnzGoToFirstFile(m_ObjectHandle);
                while (errorCode == 0)
                {
                    var entryName = new sbyte[EntryNameBufferSize];
                    errorCode = ZlibDllWrapper.UnzGetCurrentFileInfo(m_ObjectHandle, IntPtr.Zero, entryName, (uint) entryName.Length, IntPtr.Zero, 0, IntPtr.Zero, 0);
                    if (errorCode < 0)
                        throw new IOException("Unable to read a zip entry.");

                    // The part is built while the handle points at its entry, and keeps that
                    // position.
                    string name = ZlibDllWrapper.SByteArrayToString(entryName);
                    if (!name.EndsWith("/", StringComparison.Ordinal))
                        m_Parts.Add(new ZlibPackagePart(this, new Uri("/" + name, UriKind.Relative), false));

                    errorCode = ZlibDllWrapper.UnzGoToNextFile(m_ObjectHandle);
                }
            }

            return m_Parts.ToArray();
        }

        /// <summary>Closes the archive; the parts' streams cannot be used after it.</summary>
        /// <param name="disposing">True when called from Dispose or Close.</param>
        protected override void Dispose(bool disposing)
        {
            if (m_Disposed)
                return;

            m_Disposed = true;
            foreach (var part in m_Parts)
            {
                part.InvalidateStream();
            }

            if (FileOpenAccess == FileAccess.Read)
                ZlibDllWrapper.UnzClose(m_ObjectHandle);
            else
                ZlibDllWrapper.ZipClose(m_ObjectHandle, null);

            m_FileFunc.Free();
            base.Dispose(disposing);
        }

        #endregion Package
    }
}
