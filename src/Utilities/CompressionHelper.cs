using System.IO;
using System.IO.Compression;

namespace Utilities
{
    public static class CompressionHelper
    {
        /// <summary>
        /// Unpacks a zip stream into the folder with its sub-folders, overwriting existing files.
        /// </summary>
        public static void DecompressToDisk(Stream zipStream, string folder)
        {
            using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Read, true))
            {
                foreach (var entry in zip.Entries)
                {
                    var path = Path.Combine(folder, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    if (entry.Name.Length > 0)
                        entry.ExtractToFile(path, true);
                }
            }
        }
    }
}
