/*
 * File-system helpers that report free disk space through a native call, sum file sizes or count
 * files under a folder, and copy a folder tree while skipping named subfolders. The size, count
 * and copy methods each call themselves once per subdirectory, so recursion depth follows the
 * folder nesting.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Utilities
{
    public class FolderUtils
    {
        [DllImport("coredll.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable,
                                                     out ulong lpTotalNumberOfBytes,
                                                     out ulong lpTotalNumberOfFreeBytes);

        /// <summary>
        /// Returns the volume's total free bytes in kilobytes (integer division by 1024), or -999
        /// when the native call reports failure or throws.
        /// </summary>
        public static int GetSpace(string folder)
        {
            ulong free;
            try
            {
                ulong available, total;
                if (!GetDiskFreeSpaceEx(folder, out available, out total, out free))
                    return -999;
            }
            catch
            {
                return -999;
            }
            return (int)(free / 1024);
        }

        public static long GetFolderSize(string folder)
        {
            long folderSize = 0;
            var dir = new DirectoryInfo(folder);
            // Sizes are file lengths in bytes, and each subfolder's total is added by recursion.
            var fileInfos = dir.GetFiles();
            var dirs = dir.GetDirectories();

            foreach (var finfo in fileInfos)
                folderSize += finfo.Length;
            foreach (var diinfo in dirs)
                folderSize += GetFolderSize(diinfo.FullName);

            return folderSize;
        }

        public static int GetFolderFileCount(string fullDir, bool recursive)
        {
            int folderFileCount = 0;
            var dir = new DirectoryInfo(fullDir);
            var fileInfos = dir.GetFiles();
            folderFileCount += fileInfos.Length;
            // Without recursion only files directly in the folder are counted, and subfolders
            // themselves are never counted.
            if (recursive)
            {
                var dirs = dir.GetDirectories();
                foreach (var diinfo in dirs)
                    folderFileCount += GetFolderFileCount(diinfo.FullName, true);
            }

            return folderFileCount;
        }

        public static void CopyFolder(DirectoryInfo source, DirectoryInfo target, string[] skipFolders)
        {
            Directory.CreateDirectory(target.FullName);

            // Copy each file into it's new directory.
            foreach (var fi in source.GetFiles())
            {
                // Files that already exist in the target are overwritten.
                fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
            }

            // Copy each subdirectory using recursion.
            foreach (var diSourceSubDir in source.GetDirectories())
            {
                // Skip names are compared with each subfolder's own name at every level, not with
                // a path, so a listed name is skipped wherever it appears.
                if (skipFolders.Contains(diSourceSubDir.Name))
                    continue;
                var nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);
                CopyFolder(diSourceSubDir, nextTargetSubDir, skipFolders);
            }
        }
    }
}
