using System;
using System.Diagnostics;

namespace Utilities
{
    public class NativeFile
    {
        public Version Version { get; private set; }

        /// <summary>
        /// Reads the file version from the file's version resource.
        /// </summary>
        public static NativeFile GetFileInfo(string path)
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            return new NativeFile
            {
                Version = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart)
            };
        }
    }
}
