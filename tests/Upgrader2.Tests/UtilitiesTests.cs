/*
 * Tests the Utilities and Logging helpers against real files, streams, keys and a log file, each
 * in its own temporary folder. xUnit builds a new UtilitiesTests for every fact, so the
 * constructor creates a fresh folder and Dispose deletes it with its contents. Tests build paths
 * with In and create files through the helpers themselves, so a write helper can break read tests
 * too. The logging test swaps the static LogManager.LogFile and restores it afterwards.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Logging;
using TM1.Interfaces;
using Utilities;
using Xunit;

namespace Upgrader2.Tests
{
    public class UtilitiesTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps parallel or repeated runs from sharing files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "utilities-" + Guid.NewGuid().ToString("N"));

        public UtilitiesTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // The recursive flag removes whatever subfolders a test created; without it
            // Directory.Delete throws on a non-empty folder.
            Directory.Delete(_dir, true);
        }

        private string In(string name)
        {
            return Path.Combine(_dir, name);
        }

        [Fact]
        public void FilesAreWrittenAndReadBack()
        {
            // The byte cast wraps i, so the 10000 bytes repeat 0..255.
            var big = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
            FileHelper.WriteAllBytesBig(In("big.bin"), big);
            Assert.Equal(big, FileHelper.ReadAllBytes(In("big.bin")));
            // Reading again while another handle holds the file open for reading checks that
            // ReadAllBytes tolerates a shared read.
            using (File.OpenRead(In("big.bin")))
                Assert.Equal(big, FileHelper.ReadAllBytes(In("big.bin")));

            // The folder "new" does not exist yet, so WriteFileString must create it.
            FileHelper.WriteFileString(In(@"new\lines.txt"), "one \r\n two\n");
            // The lines come back trimmed, and the final newline leaves a trailing empty line.
            Assert.Equal(new[] { "one", "two", "" }, FileHelper.GetAsciiLinesFromFile(In(@"new\lines.txt")));
            Assert.Equal("one \r\n two\n", FileHelper.GetFileString(In("new/lines.txt")));
            // "one " (4) + "\r\n" (2) + " two" (4) + "\n" (1) = 11 bytes, so the content is stored
            // as written.
            Assert.Equal(11, FileHelper.GetFileSize(In("new/lines.txt")));
        }

        [Fact]
        public void Md5IsWrittenInItsX1Form()
        {
            FileHelper.WriteAllBytes(In("a.txt"), Encoding.ASCII.GetBytes("abc"));
            // MD5("abc") = 900150983cd24fb0d6963f7d28e17f72; X1 drops each byte's leading zero
            Assert.Equal("90150983CD24FB0D6963F7D28E17F72", FileHelper.GetMd5OfFile(In("a.txt"), "X1"));
            // A missing file yields null rather than an exception.
            Assert.Null(FileHelper.GetMd5OfFile(In("missing.txt"), "X1"));
        }

        [Fact]
        public void SignatureIsAcceptedAndATamperedTextRefused()
        {
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                // Only the public key is exported (false), so CheckSignature has to verify without
                // the private key.
                File.WriteAllText(In("key.xml"), rsa.ToXmlString(false));
                var signature = ArrayUtils.ToHexEnoded(rsa.SignData(Encoding.ASCII.GetBytes("signed text"), "SHA1"));

                // Success means no exception is thrown; one extra character in the text must raise
                // SecurityException.
                FileHelper.CheckSignature(In("key.xml"), signature, "signed text");
                Assert.Throws<SecurityException>(() => FileHelper.CheckSignature(In("key.xml"), signature, "signed text!"));
            }
        }

        [Fact]
        public void PathsAreCombined()
        {
            Assert.Equal(@"\Intel\TM", FileHelper.PathCombine(@"\Intel", "TM"));
            // A trailing separator on the first part is not doubled.
            Assert.Equal(@"\Intel\TM", FileHelper.PathCombine(@"\Intel\", "TM"));
            // A null segment is skipped rather than failing the combine.
            Assert.Equal(Path.Combine("a", "b", "c"), FileHelper.PathCombine("a", null, "b", "c"));
        }

        [Fact]
        public void DeleteHelpersRemoveWhatTheyCanAndReportTheRest()
        {
            FileHelper.WriteFileString(In("tree/sub/a.txt"), "a");
            FileHelper.WriteFileString(In("tree/b.txt"), "b");
            FileHelper.DeleteDirectory(In("tree"));
            Assert.False(Directory.Exists(In("tree")));
            // Once the folder is gone, the safe variant returns false instead of throwing.
            Assert.False(FileHelper.DirectoryDeleteSafe(In("tree")));

            FileHelper.WriteFileString(In("c.txt"), "c");
            FileHelper.RepeatDelete(In("c.txt"));
            Assert.False(File.Exists(In("c.txt")));
            // File deletion on a directory raises UnauthorizedAccessException, and RepeatDelete is
            // expected to let it reach the caller.
            Assert.Throws<UnauthorizedAccessException>(() => FileHelper.RepeatDelete(_dir));
            // A file under a missing folder is ignored without throwing.
            FileHelper.DeleteFileSafe(In("missing/c.txt"), true);
        }

        [Fact]
        public void FileListingStopsOnceTheWorkItemIsInterrupted()
        {
            FileHelper.WriteFileString(In("a/x.txt"), "x");
            FileHelper.WriteFileString(In("a/b/y.log"), "y");
            var work = new InterruptableWorkItem();

            // The listing order is not fixed, so it is sorted; "a/b/y.log" comes first because 'b'
            // sorts before 'x'.
            Assert.Equal(new[] { In("a/b/y.log"), In("a/x.txt") }, FileHelper.GetFilesInAllSubdirectories(In("a")).OrderBy(f => f));
            Assert.Equal(new[] { In("a/b/y.log") }, FileHelper.GetFilesInAllSubdirectories(In("a"), "*.log", work));
            work.Interrupt();
            // Once the work item is interrupted, the listing throws OperationCanceledException
            // instead of returning a partial result.
            Assert.Throws<OperationCanceledException>(() => FileHelper.GetFilesInAllSubdirectories(In("a"), null, work));
        }

        [Fact]
        public void FilesAreListedInCreationOrder()
        {
            foreach (var name in new[] { "2.log", "1.log", "3.log" })
            {
                FileHelper.WriteFileString(In(name), name);
                // The pause of over a second gives each file a clearly later creation time. The
                // names are not alphabetical, so a name sort would give 1, 2, 3 and fail.
                Thread.Sleep(1100);
            }
            Assert.Equal(new[] { In("2.log"), In("1.log"), In("3.log") }, FileHelper.GetFilesInCreationOrder(_dir, "*.log"));
            Assert.Equal(In("3.log"), FileHelper.GetMostRecentlyCreatedFile(_dir, "*.log"));
            // No match gives null.
            Assert.Null(FileHelper.GetMostRecentlyCreatedFile(_dir, "*.txt"));
        }

        [Fact]
        public void StreamsAreCopiedWholeOrUntilAMarker()
        {
            var data = Encoding.ASCII.GetBytes("0123456789abcdefEND");
            var whole = new MemoryStream();
            // The 4-byte buffer forces several reads over the 19 bytes (4 × 4 + 3).
            FileHelper.CopyStream(new MemoryStream(data), whole, new byte[4]);
            Assert.Equal(data, whole.ToArray());

            var marker = Encoding.ASCII.GetBytes("END");
            foreach (var buffer in new[] { 4, 100 })
            {
                var upToMarker = new MemoryStream();
                // With 4 the marker is reached only after several reads; with 100 all 19 bytes
                // arrive in one read. Either way the output stops before "END".
                FileHelper.WriteStreamUntilMarker(new MemoryStream(data), marker, upToMarker, buffer, marker.Length);
                Assert.Equal("0123456789abcdef", Encoding.ASCII.GetString(upToMarker.ToArray()));
            }

            // a pipe hands over what has been written so far: the rest comes after a short read
            using (var writer = new AnonymousPipeServerStream(PipeDirection.Out))
            using (var reader = new AnonymousPipeClientStream(PipeDirection.In, writer.ClientSafePipeHandle))
            {
                var upToMarker = new MemoryStream();
                writer.Write(data, 0, 6);
                var copy = Task.Run(() => FileHelper.WriteStreamUntilMarker(reader, marker, upToMarker, 100, marker.Length));
                // The wait lets the copy consume the first 6 bytes as a short read before the
                // remaining 13 are written.
                copy.Wait(500);
                writer.Write(data, 6, data.Length - 6);
                // Closing ends the stream, so the copy cannot block waiting for more data.
                writer.Close();
                copy.Wait();
                Assert.Equal("0123456789abcdef", Encoding.ASCII.GetString(upToMarker.ToArray()));
            }
        }

        [Fact]
        public void FileVersionComesFromTheVersionResource()
        {
            var dll = typeof(FileHelper).Assembly.Location;
            // The Utilities assembly is expected to carry version 1.0.0.0.
            Assert.Equal(new Version(1, 0, 0, 0), FileHelper.GetFileVersion(dll));
        }

        [Fact]
        public void ExecutingAssemblyPathIsItsFolder()
        {
            // The helper returns the folder holding the assembly, not the file path.
            Assert.True(File.Exists(Path.Combine(FileHelper.GetExecutingAssemblyPath(), "Utilities.dll")));
        }

        [Fact]
        public void DateTimeInFileReadsBack()
        {
            // Seconds are included so the round trip shows that they are kept.
            var time = new DateTime(2026, 12, 13, 11, 20, 44);
            FileHelper.SetSimpleDateTimeInFile(In("date.txt"), time);
            Assert.Equal(time, FileHelper.GetSimpleDateTimeInFile(In("date.txt")));
            // A missing file yields DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, FileHelper.GetSimpleDateTimeInFile(In("missing.txt")));
        }

        [Fact]
        public void FoldersAreMeasuredAndCopied()
        {
            FileHelper.WriteFileString(In(@"src\a.txt"), "12345");
            FileHelper.WriteFileString(In(@"src\sub\b.txt"), "123");
            FileHelper.WriteFileString(In(@"src\skip\c.txt"), "1");

            // 5 + 3 + 1 = 9 bytes, summed across all subfolders.
            Assert.Equal(9, FolderUtils.GetFolderSize(In("src")));
            // Without recursion only a.txt counts; with it all 3 files count.
            Assert.Equal(1, FolderUtils.GetFolderFileCount(In("src"), false));
            Assert.Equal(3, FolderUtils.GetFolderFileCount(In("src"), true));

            FolderUtils.CopyFolder(new DirectoryInfo(In("src")), new DirectoryInfo(In("dest")), new[] { "skip" });
            // The "skip" folder is excluded, leaving a.txt and sub/b.txt.
            Assert.Equal(2, FolderUtils.GetFolderFileCount(In("dest"), true));
            Assert.Equal("123", File.ReadAllText(In("dest/sub/b.txt")));
        }

        [Fact]
        public void ByteArraysAreComparedEncodedPaddedAndSearched()
        {
            var bytes = new byte[] { 0x0A, 0xFF, 0x00 };
            // Each byte gives two upper-case digits, keeping leading zeros, unlike the X1 MD5
            // form.
            Assert.Equal("0AFF00", ArrayUtils.ToHexEnoded(bytes));
            Assert.Equal(bytes, ArrayUtils.FromHexEncoded("0AFF00"));
            Assert.True(ArrayUtils.ArraysEqual(bytes, new byte[] { 0x0A, 0xFF, 0x00 }));
            Assert.False(ArrayUtils.ArraysEqual(bytes, new byte[] { 0x0A, 0xFF }));
            Assert.False(ArrayUtils.ArraysEqual(bytes, null));
            Assert.Equal(new byte[] { 0, 0, 0x0A, 0xFF, 0x00 }, ArrayUtils.PadLeft(bytes, 5));
            // The partial matches at 0 and 1 fail, and {1, 2} is found at index 2.
            Assert.Equal(2, ArrayUtils.IndexOf(new byte[] { 1, 1, 1, 2 }, new byte[] { 1, 2 }, 0));
            Assert.Equal(-1, ArrayUtils.IndexOf(new byte[] { 1, 2 }, new byte[] { 2, 3 }, 0));
        }

        [Fact]
        public void LoggersWriteToTheLogFileWithTheirName()
        {
            var before = LogManager.LogFile;
            // LogFile is static, so the finally block restores it and other tests are not
            // redirected here.
            LogManager.LogFile = In("upgrade.log");
            try
            {
                LogManager.GetLogger("Named").Error("went wrong", new InvalidOperationException("cause"));
            }
            finally
            {
                LogManager.LogFile = before;
            }
            var line = File.ReadAllText(In("upgrade.log"));
            // The expected line is level, logger name, " - ", the message, then the exception type
            // and message.
            Assert.Contains("ERROR Named - went wrong System.InvalidOperationException: cause", line);
        }
    }
}
