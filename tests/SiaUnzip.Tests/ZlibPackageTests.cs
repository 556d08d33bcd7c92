/*
 * Exercises ZlibPackage directly on memory streams. The tests read parts from archives built with
 * System.IO.Compression, write archives that ZipArchive reads back, check that a password is
 * refused, and check that only the latest opened stream stays valid because one native handle
 * serves all parts. A final test checks that data that is not an archive fails to open. Read and
 * Write at the end are the helpers the tests use to move text in and out of parts.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using Siemens.Automation.Basics.IO.Packaging;
using Xunit;

namespace SiaUnzip.Tests
{
    public class ZlibPackageTests
    {
        [Fact]
        public void ReadsThePartsOfAnArchive()
        {
            // sub/ is a directory entry, which GetPartsCore skips, so only two parts are expected,
            // each named with a leading slash.
            var archive = new MemoryStream(Packages.Zip("a.msp", "first", "sub/", null, "sub/b.txt", "second"));

            using (var package = ZlibPackage.Open(archive, FileMode.Open, FileAccess.Read))
            {
                var parts = package.GetParts().ToArray();

                Assert.Equal(new[] { "/a.msp", "/sub/b.txt" }, parts.Select(p => p.Uri.OriginalString));
                // Reading the second part before the first checks that the shared handle can go
                // back to an earlier entry.
                Assert.Equal("second", Read(parts[1]));
                Assert.Equal("first", Read(parts[0]));
            }
        }

        [Fact]
        public void WritesAnArchiveThatZipReadersReadBack()
        {
            var archive = new MemoryStream();
            using (var package = ZlibPackage.Open(archive, FileMode.Create, FileAccess.Write))
            {
                // Part names reach the archive without the leading slash, and the space in the
                // name must survive unchanged.
                Write(package.CreatePart(new Uri("/docs/a b.xml", UriKind.Relative), "text/xml", CompressionOption.Maximum), "<a/>");
                Write(package.CreatePart(new Uri("/stored.msp", UriKind.Relative), "application/octet-stream", CompressionOption.NotCompressed), "stored content");
            }

            using (var zip = new ZipArchive(new MemoryStream(archive.ToArray()), ZipArchiveMode.Read))
            {
                Assert.Equal(new[] { "docs/a b.xml", "stored.msp" }, zip.Entries.Select(e => e.FullName));
                var stored = zip.GetEntry("stored.msp");
                // NotCompressed is expected to store the entry, so its compressed length equals
                // its length.
                Assert.Equal(stored.Length, stored.CompressedLength);
                using (var reader = new StreamReader(zip.GetEntry("docs/a b.xml").Open()))
                {
                    Assert.Equal("<a/>", reader.ReadToEnd());
                }
            }

            using (var package = ZlibPackage.Open(new MemoryStream(archive.ToArray()), FileMode.Open, FileAccess.Read))
            {
                Assert.Equal("stored content", Read(package.GetPart(new Uri("/stored.msp", UriKind.Relative))));
            }
        }

        [Fact]
        public void PasswordIsRefusedByTheLibrary()
        {
            using (var package = ZlibPackage.Open(new MemoryStream(), FileMode.Create, FileAccess.Write))
            {
                package.Password = "secret";
                var part = package.CreatePart(new Uri("/a.msp", UriKind.Relative), "application/octet-stream");
                // With a password set, opening a part stream is expected to fail with IOException,
                // both when writing and when reading.
                Assert.Throws<IOException>(() => part.GetStream());
            }

            var archive = new MemoryStream(Packages.Zip("a.msp", "first"));
            using (var package = ZlibPackage.Open(archive, FileMode.Open, FileAccess.Read))
            {
                package.Password = "secret";
                Assert.Throws<IOException>(() => package.GetParts().Single().GetStream());
            }
        }

        [Fact]
        public void StreamIsInvalidOnceTheHandleMovesOrThePackageCloses()
        {
            var archive = new MemoryStream(Packages.Zip("a.msp", "first", "b.msp", "second"));
            Stream first;
            Stream second;

            using (var package = ZlibPackage.Open(archive, FileMode.Open, FileAccess.Read))
            {
                var parts = package.GetParts().ToArray();
                // Opening the second stream moves the one native handle to another entry, so the
                // first stream is expected to throw while the second still reads; after Dispose
                // the second throws too.
                first = parts[0].GetStream();
                second = parts[1].GetStream();

                Assert.Throws<InvalidOperationException>(() => first.Read(new byte[4], 0, 4));
                Assert.Equal("second", new StreamReader(second).ReadToEnd());
            }

            Assert.Throws<InvalidOperationException>(() => second.Read(new byte[4], 0, 4));

            using (var package = ZlibPackage.Open(new MemoryStream(), FileMode.Create, FileAccess.Write))
            {
                first = package.CreatePart(new Uri("/a.msp", UriKind.Relative), "application/octet-stream").GetStream();
                package.CreatePart(new Uri("/b.msp", UriKind.Relative), "application/octet-stream").GetStream();

                // The same holds when writing: opening the second part's stream ends writing to
                // the first.
                Assert.Throws<InvalidOperationException>(() => first.Write(new byte[4], 0, 4));
            }
        }

        [Fact]
        public void OpeningAStreamThatIsNotAnArchiveThrowsIOException()
        {
            var notZip = new MemoryStream(Encoding.ASCII.GetBytes("this is not a zip archive"));

            // The constructor throws IOException when the native open returns no handle.
            Assert.Throws<IOException>(() => ZlibPackage.Open(notZip, FileMode.Open, FileAccess.Read));
        }

        /// <summary>
        /// Disposing the reader also closes the part stream.
        /// </summary>
        private static string Read(PackagePart part)
        {
            using (var reader = new StreamReader(part.GetStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The part stream is not disposed, so the entry is ended by the next part that opens or by
        /// the package's Dispose.
        /// </summary>
        private static void Write(PackagePart part, string content)
        {
            var bytes = Encoding.UTF8.GetBytes(content);
            part.GetStream().Write(bytes, 0, bytes.Length);
        }
    }
}
