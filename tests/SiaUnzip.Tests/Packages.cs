using System.IO;
using System.IO.Compression;
using System.Text;

namespace SiaUnzip.Tests
{
    /// <summary>Makes the zip archives the tests read.</summary>
    internal static class Packages
    {
        /// <summary>An archive of the given entries, with Latin-1 names: name, content pairs; a null content makes a directory entry.</summary>
        public static byte[] Zip(params string[] entries)
        {
            var archive = new MemoryStream();
            using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, false, Encoding.GetEncoding("iso-8859-1")))
            {
                for (int i = 0; i < entries.Length; i += 2)
                {
                    var entry = zip.CreateEntry(entries[i]);
                    if (entries[i + 1] != null)
                    {
                        using (var writer = new StreamWriter(entry.Open()))
                        {
                            writer.Write(entries[i + 1]);
                        }
                    }
                }
            }
            return archive.ToArray();
        }

        /// <summary>Writes such an archive to a file.</summary>
        public static void Create(string path, params string[] entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Zip(entries));
        }
    }
}
