/*
 * Static file-system helpers for reading and writing whole files, walking and deleting directory
 * trees, ordering files by creation time, and copying streams. The verification path runs as a
 * chain: CheckTicketerManifest checks a manifest's signature through CheckTicketerSignature, which
 * first requires IsFileInRom to accept the key file and then calls CheckSignature. The manifest
 * check then compares each listed file's size and GetMd5OfFile result with the values recorded in
 * the manifest. Directory enumeration failures are logged through the shared Log and rethrown,
 * while the "Safe" delete helpers swallow failures instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Logging;
using TM1.Interfaces;

namespace Utilities
{
    public static class FileHelper
    {
        /// <summary>
        /// Named logger "FileHelper", shared by GetFilesInAllSubdirectories, GetFiles and
        /// DeleteFileSafe.
        /// </summary>
        private static readonly ILogger Log = LogManager.GetLogger("FileHelper");

        /// <summary>
        /// Native attribute query from coredll.dll; IsFileInRom treats a result of uint.MaxValue as
        /// failure.
        /// </summary>
        [DllImport("coredll.dll", SetLastError = true)]
        private static extern uint GetFileAttributes(string lpFileName);

        /// <summary>
        /// Inside FileHelper this nested enum hides System.IO.FileAttributes, so unqualified
        /// FileAttributes here means these native bit values.
        /// </summary>
        [Flags]
        public enum FileAttributes : uint
        {
            ReadOnly = 0x00000001,
            Hidden = 0x00000002,
            System = 0x00000004,
            Directory = 0x00000010,
            /// <summary>
            /// IsFileInRom requires this bit to be set on the key files.
            /// </summary>
            InRom = 0x00000040,
            Encrypted = 0x00004000
        }

        public static string GetExecutingAssemblyPath()
        {
            // CodeBase is a URI string, so Uri.LocalPath turns it into a file-system path and
            // GetDirectoryName strips the assembly file name.
            return Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
        }

        public static byte[] ReadAllBytes(string fn)
        {
            using (var fs = new FileStream(fn, FileMode.Open, FileAccess.Read))
            {
                // The buffer is sized once from the stream length taken at open time.
                var buffer = new byte[fs.Length];
                fs.Read(buffer, 0, buffer.Length);
                fs.Close();
                return buffer;
            }
        }
        
        public static string ReadAllTextAsAscii(string fullFn)
        {
            var bytes=ReadAllBytes(fullFn);
            // Encoding.ASCII decodes any byte above 0x7F as '?'.
            return Encoding.ASCII.GetString(bytes, 0, bytes.Length);
        }

        public static string[] GetAsciiLinesFromFile(string fullFn)
        {
            var s = ReadAllTextAsAscii(fullFn);
            // Splitting on '\n' alone leaves "\r" on CRLF lines, and the Trim below removes it;
            // for example "a\r\nb\n" becomes ["a", "b", ""], since a trailing newline yields one
            // empty last element.
            var lines = s.Split('\n');
            for (var i = 0; i < lines.Length; i++ )
                lines[i] = lines[i].Trim();
            return lines;
        }
        
        public static void WriteAllBytes(string fn, byte[] bytes)
        {
            using (var fs = new FileStream(fn, FileMode.Create))
            {
                fs.Write(bytes, 0, bytes.Length);
                fs.Close();
            }
        }

        public static void WriteAllBytesBig(string path, byte[] data)
        {
            using (var stream = new FileStream(path, FileMode.Create))
            {
                var chunkSize = 4096;
                var i = 0;
                // Full 4096-byte chunks are written while more than a chunk remains, and the rest
                // goes in one final write; 10000 bytes give 4096, 4096 and 1808, exactly 8192 give
                // 4096 and 4096, and an empty array gives one zero-length write.
                for (; i + chunkSize < data.Length; i += chunkSize)
                {
                    stream.Write(data, i, chunkSize);
                }
                stream.Write(data, i, data.Length - i);
                stream.Flush();
            }
        }

        public static void WriteFileString(string fn, string contents)
        {
            // The parent directory is created first so File.CreateText, which overwrites an
            // existing file, does not fail on a missing folder.
            var dir = Path.GetDirectoryName(fn);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            using (var sw = File.CreateText(fn))
                sw.Write(contents);
        }

        /// <summary>
        /// Returns null for a missing file; otherwise each hash byte is formatted separately with
        /// the given numeric format string and the pieces are concatenated.
        /// </summary>
        public static string GetMd5OfFile(string filename, string format)
        {
            if (!File.Exists(filename))
                return null;

            byte[] hash;
            using (var file = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                using (var md5 = new MD5CryptoServiceProvider())
                {
                    hash = md5.ComputeHash(file);
                }
                file.Close();
            }

            var sb = new StringBuilder();
            foreach (var b in hash)
                sb.Append(b.ToString(format));
            return sb.ToString();
        }

        /// <summary>
        /// Loads an RSA public key stored as XML with root element RSAKeyValue, decodes the hex
        /// signature, and verifies the SHA1 signature over the ASCII bytes of checkedString; it
        /// returns normally on success and throws SecurityException on a mismatch.
        /// </summary>
        public static void CheckSignature(string keyFileName, string signatureString, string checkedString)
        {
            RSAParameters publicKey;
            using (Stream s = File.OpenRead(keyFileName))
            {
                using (var xr = new XmlTextReader(s))
                {
                    // With no resolver the reader does not fetch external entities or DTDs
                    // referenced by the key file.
                    xr.XmlResolver = null;
                    var serializer = new XmlSerializer(typeof (RSAParameters), new XmlRootAttribute("RSAKeyValue"));
                    publicKey = (RSAParameters) serializer.Deserialize(xr);
                }
            }

            var signature = ArrayUtils.FromHexEncoded(signatureString);

            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                // Keeps the imported public key from being stored in the machine's key container.
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(publicKey);

                if (!rsa.VerifyData(Encoding.ASCII.GetBytes(checkedString), "SHA1", signature))
                    throw new SecurityException("Hash check failed");
            }
        }
     
        /// <summary>
        /// Accepts the signature if either of two key files verifies it; the first key file must
        /// exist and pass IsFileInRom, otherwise this throws SecurityException for a missing file
        /// or ApplicationException from IsFileInRom.
        /// </summary>
        public static void CheckTicketerSignature(string signatureString, string checkedString)
        {
            if (!IsFileInRom(@"\Windows\ticketer_public.xml"))
                throw new SecurityException("No public key");

            // Only a SecurityException from the first key leads to a retry with the second key,
            // whose own failure then propagates to the caller.
            try
            {
                CheckSignature(@"\Windows\ticketer_public.xml", signatureString, checkedString);
            }
            catch (SecurityException)
            {
                IsFileInRom(@"\Windows\ticketer_public2.xml");
                CheckSignature(@"\Windows\ticketer_public2.xml", signatureString, checkedString);
            }
        }
        
        /// <summary>
        /// Throws on the first problem: a bad manifest signature, a size mismatch or an MD5
        /// mismatch all raise SecurityException, and returning normally means every listed file
        /// matched.
        /// </summary>
        public static void CheckTicketerManifest(string manifest, string filesFolder)
        {
            var manifestDoc = new XmlDocument();
            manifestDoc.XmlResolver = null;
            manifestDoc.Load(manifest);

            // The signature covers the serialized fileList element, OuterXml with its own tags,
            // taken from the loaded document, and the hex signature is the inner content of
            // meta/filelist_hash_enc.
            CheckTicketerSignature(manifestDoc.SelectSingleNode("filelistSecure/meta/filelist_hash_enc").InnerXml, manifestDoc.SelectSingleNode("filelistSecure/fileList").OuterXml);

            var fileNodes = manifestDoc.SelectNodes("filelistSecure/fileList/file");
            foreach (XmlNode node in fileNodes)
            {
                var fn = node.InnerText;

                // A bare file name with no directory part is resolved inside filesFolder; any
                // entry with a directory is used as written.
                if (string.IsNullOrEmpty(Path.GetDirectoryName(fn)))
                    fn = Path.Combine(filesFolder, fn);

                var hash = node.Attributes["hash"].Value;
                var size = int.Parse(node.Attributes["size"].Value);
                var fi = new FileInfo(fn);

                // The size check runs before hashing, and a missing file throws
                // FileNotFoundException here before GetMd5OfFile could return null.
                if (fi.Length != size)
                    throw new SecurityException("Hash check failed");

                var hashBinary = FileHelper.GetMd5OfFile(fn, "X1");

                // Ordinal, case-sensitive string comparison, so the manifest must hold the same
                // "X1" uppercase form.
                if (!hash.Equals(hashBinary))
                    throw new SecurityException("Hash check failed");
            }
        }

        public static long GetFileSize(string fn)
        {
            return new FileInfo(fn).Length;
        }

        /// <summary>
        /// Null parts are skipped; Path.Combine with an empty first part returns the second
        /// unchanged, and a rooted part replaces everything combined before it.
        /// </summary>
        public static string PathCombine(params string[] pathes)
        {
            var ret = string.Empty;
            for (var i = 0; i < pathes.Length; i++)
            {
                if (pathes[i] != null)
                    ret = Path.Combine(ret, pathes[i]);
            }
            return ret;
        }

        /// <summary>
        /// A call with exactly two strings binds to this overload rather than the params one; a
        /// backslash is inserted only when neither side supplies one, so "a" and "b" give "a\b".
        /// </summary>
        public static string PathCombine(string path1, string path2)
        {
            var sep = string.Empty;
            if (!path1.EndsWith(@"\") && !path2.StartsWith(@"\"))
                sep = @"\";

            return path1 + sep + path2;
        }

        /// <summary>
        /// The loop ends only when the counter reaches three, so after a successful delete
        /// File.Delete is called again on the missing path; the third failure is rethrown, and
        /// earlier failures wait 20 ms before retrying.
        /// </summary>
        public static void RepeatDelete(string fullFn)
        {
            var attemptCount = 0;
            do
            {
                try
                {
                    attemptCount++;
                    File.Delete(fullFn);
                }
                catch
                {
                    if (attemptCount >= 3)
                        throw;
                    Thread.Sleep(20);
                }
            } while (attemptCount < 3);
        }

        /// <summary>
        /// Shared by the setter and getter below, so changing it makes files written earlier
        /// unreadable.
        /// </summary>
        private const string PERSISTED_DATE_FORMAT = "yyyyMMdd HHmmss";
        public static void SetSimpleDateTimeInFile(string fn, DateTime time)
        {
            using (var sw = new StreamWriter(fn, false))
            {
                sw.WriteLine(time.ToString(PERSISTED_DATE_FORMAT));
                sw.Close();
            }
        }

        /// <summary>
        /// Reads the first line of the file, splitting on both '\r' and '\n'; a missing file and an
        /// unparsable value both give DateTime.MinValue, so callers cannot tell them apart.
        /// </summary>
        public static DateTime GetSimpleDateTimeInFile(string fn)
        {
            if (!File.Exists(fn))
                return DateTime.MinValue;

            string val = null;
            using (var sr = File.OpenText(fn))
            {
                val = sr.ReadToEnd();
            }

            var words = val.Split('\r', '\n');
            if (words.Length < 1)
                return DateTime.MinValue;

            try
            {
                // A null provider means the current culture is used for parsing.
                return DateTime.ParseExact(words[0], PERSISTED_DATE_FORMAT, null);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        public static List<string> GetFilesInAllSubdirectories(string fullDir)
        {
            return GetFilesInAllSubdirectories(fullDir, null, null);
        }

        /// <summary>
        /// Depth-first: files from all subdirectories come before the files of fullDir itself, and
        /// interruptable.CheckOk is called once for each directory visited, before it is read.
        /// </summary>
        public static List<string> GetFilesInAllSubdirectories(string fullDir, string searchPath,
                                                               InterruptableWorkItem interruptable)
        {
            if (interruptable != null)
                interruptable.CheckOk();

            // A missing directory yields an empty list rather than an exception.
            if (!Directory.Exists(fullDir))
                return new List<string>();

            var ret = new List<string>();
            try
            {
                foreach (var d in Directory.GetDirectories(fullDir))
                    ret.AddRange(GetFilesInAllSubdirectories(d, searchPath, interruptable));

                if (searchPath != null)
                    ret.AddRange(Directory.GetFiles(fullDir, searchPath));
                else
                    ret.AddRange(Directory.GetFiles(fullDir));
            }
            catch (IOException)
            {
                Log.WarnOnce("Could not read filesystem - corrupt?");
                Log.DebugOnce("Could not read filesystem - corrupt?: " + fullDir);
                // The IOException is logged and rethrown, so one unreadable directory aborts the
                // whole walk.
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Recursive delete that returns false instead of throwing on any exception.
        /// </summary>
        public static bool DirectoryDeleteSafe(string dir)
        {
            try
            {
                Directory.Delete(dir, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes files first, then recurses into subdirectories, so the final non-recursive
        /// Directory.Delete runs only on an empty directory; any failure propagates and can leave
        /// the tree partly deleted.
        /// </summary>
        public static void DeleteDirectory(string directory)
        {
            var files = Directory.GetFiles(directory);
            var dirs = Directory.GetDirectories(directory);

            foreach (var file in files)
            {
                File.Delete(file);
            }

            foreach (var dir in dirs)
            {
                DeleteDirectory(dir);
            }

            Directory.Delete(directory, false);
        }

        /// <summary>
        /// Swallows every exception; with log set, success is logged at Debug, and failure at Warn
        /// followed by the path at Debug.
        /// </summary>
        public static void DeleteFileSafe(string fullFn, bool log)
        {
            try
            {
                File.Delete(fullFn);
                if (log)
                    Log.Debug("Deleted: " + fullFn);
            }
            catch (Exception ex)
            {
                if (log)
                {
                    Log.Warn("Could not delete file:" + ex.Message, ex);
                    Log.Debug(fullFn);
                }
            }
        }

        /// <summary>
        /// Reads until Read returns 0, reusing the caller's buffer, whose length sets the chunk
        /// size; neither stream is closed or rewound.
        /// </summary>
        public static void CopyStream(Stream source, Stream destination, byte[] buffer)
        {
            int bytesRead;
            while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                destination.Write(buffer, 0, bytesRead);
            }
            destination.Flush();
        }

        /// <summary>
        /// Copies input to output and stops before endMarker, or copies everything if no marker is
        /// found; the marker is searched for only in the final partial block plus the retained tail
        /// bytes, so bytes written in earlier rounds are never checked.
        /// </summary>
        public static void WriteStreamUntilMarker(Stream input, byte[] endMarker, Stream output,
                                                  int mainBufferLength, int tailBufferLength)
        {
            byte[] tailBuffer = null;

            // Each round tries to fill main plus tail bytes, writes only the first
            // mainBufferLength, and keeps the last tailBufferLength bytes back for the next round;
            // for example, main 4, tail 2 and 13 input bytes write bytes 0-3, then 4-9, and the
            // marker search covers bytes 10-12.
            var mainBuffer = new byte[mainBufferLength + tailBufferLength];
            while (true)
            {
                int bytesRead = 0, read;
                while (bytesRead < mainBuffer.Length && (read = input.Read(mainBuffer, bytesRead, mainBuffer.Length - bytesRead)) > 0)
                    bytesRead += read;
                // A short fill means the input ended; when the length is an exact multiple, the
                // last round reads 0 bytes and only the retained tail is searched.
                if (bytesRead < mainBuffer.Length)
                {
                    // leftover case
                    byte[] lastChunk;
                    if (tailBuffer != null)
                    {
                        lastChunk = new byte[tailBuffer.Length + bytesRead];
                        Array.Copy(tailBuffer, 0, lastChunk, 0, tailBuffer.Length);
                        if (bytesRead > 0)
                            Array.Copy(mainBuffer, 0, lastChunk, tailBuffer.Length, bytesRead);
                    }
                    else
                    {
                        lastChunk = new byte[bytesRead];
                        Array.Copy(mainBuffer, 0, lastChunk, 0, bytesRead);
                    }

                    // A result of -1 is treated as "not found", and the whole last chunk is
                    // written.
                    int end = ArrayUtils.IndexOf(lastChunk, endMarker, 0);
                    if (end == -1)
                        end = lastChunk.Length;

                    output.Write(lastChunk, 0, end);
                    return;
                }

                // Bytes kept back last round are written now, before this round's main part.
                if (tailBuffer != null)
                    output.Write(tailBuffer, 0, tailBuffer.Length);

                output.Write(mainBuffer, 0, mainBufferLength);

                if (tailBuffer == null)
                    tailBuffer = new byte[tailBufferLength];

                // Saves the end of this round's block; these bytes are written next round or
                // become the start of lastChunk.
                Array.Copy(mainBuffer, mainBufferLength, tailBuffer, 0, tailBuffer.Length);
            }
        }

        public static string GetFileString(string fn)
        {
            using (var sr = File.OpenText(fn))
            {
                return sr.ReadToEnd();
            }
        }

        public static string GetMostRecentlyCreatedFile(string directory, string searchPath)
        {
            var files = GetFilesInCreationOrder(directory, searchPath);
            if (files.Count == 0)
                return null;

            return files[files.Count - 1];
        }

        private struct FileAndDate
        {
            public string Fn { get; set; }
            public DateTime Dt { get; set; }
        }

        /// <summary>
        /// Sorts by creation time ascending, so the newest file is last, which
        /// GetMostRecentlyCreatedFile relies on; with zero or one file no timestamps are read.
        /// </summary>
        public static List<string> GetFilesInCreationOrder(string directory, string searchPath)
        {
            if (!Directory.Exists(directory))
                return new List<string>();

            var files = GetFiles(directory, searchPath);
            if (files == null || files.Length == 0)
                return new List<string>();

            if (files.Length == 1)
                return new List<string>(files);

            var fnDates = new List<FileAndDate>();
            foreach (var fn in files)
            {
                var dt = File.GetCreationTime(fn);
                fnDates.Add(new FileAndDate { Fn = fn, Dt = dt });
            }

            // OrderBy is a stable sort, so files with equal creation times keep their
            // Directory.GetFiles order.
            return fnDates.OrderBy(x => x.Dt).Select(x => x.Fn).ToList();
        }

        public static string[] GetFiles(string directory, string searchPath)
        {
            try
            {
                return Directory.GetFiles(directory, searchPath);
            }
            catch (IOException ex)
            {
                Log.ErrorOnce("Could not enumerate directory. Corrupt?", ex);
                throw;
            }
        }

        /// <summary>
        /// Has three outcomes: false if the file does not exist, an ApplicationException if the
        /// attributes cannot be read or the InRom bit is clear, and true otherwise.
        /// </summary>
        public static bool IsFileInRom(string path)
        {
            if (!File.Exists(path))
                return false;

            var attributes = GetFileAttributes(path);

            // GetFileAttributes returns all bits set when the call fails.
            if (attributes == uint.MaxValue)
                throw new ApplicationException("Can't check system file");

            if ((attributes & (uint)FileAttributes.InRom) != (uint)FileAttributes.InRom)
                throw new ApplicationException("System file altered");

            return true;
        }

        public static Version GetFileVersion(string fullfn)
        {
            return NativeFile.GetFileInfo(fullfn).Version;
        }
    }
}
