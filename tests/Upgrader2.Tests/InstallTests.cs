/*
 * Tests for staging and installing an upgrade on a TestDevice. Each test builds a manifest whose
 * files lie in the device's server folder. It then drives download, staging and install through
 * the same calls a caller makes, and checks the program folder, the staging folder
 * ProgramRootUpdates\1.0, the persisted phase flags and the registry. Every test gets its own
 * temporary root, which is deleted on Dispose. The signature test writes a key file to \Windows at
 * the root of the current drive and removes only what it created.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Interfaces.Device;
using Microsoft.CSharp;
using Microsoft.Win32;
using Utilities;
using Xunit;

namespace Upgrader2.Tests
{
    public class InstallTests : IDisposable
    {
        private readonly TestDevice _device = new TestDevice();

        public void Dispose()
        {
            _device.Dispose();
        }

        private string Program(string name)
        {
            return Path.Combine(_device.Folders.ProgramPath, name);
        }

        private string Staged(string name)
        {
            // Staged files go into a folder named after the version; every manifest here is
            // version 1.0.
            return Path.Combine(_device.Folders.ProgramRootUpdates, "1.0", name);
        }

        private string Installer()
        {
            // The installer entry is put on the server like any application file;
            // StagingCopiesTheChangedApplicationFiles expects it in CommonBinFolder rather than in
            // the staging folder.
            return _device.Entry("FinalInstaller.exe", "installer");
        }

        [Fact]
        public void GetSpaceGivesThisFileSystemsFreeSpaceInKb()
        {
            var df = Process.Start(new ProcessStartInfo("df", "-k --output=size,used " + _device.Root) { UseShellExecute = false, RedirectStandardOutput = true });
            var sizes = df.StandardOutput.ReadToEnd().Split('\n')[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToArray();

            // Free space is size minus used; the 100000 KB margin allows for other writes between
            // the two readings.
            Assert.InRange(FolderUtils.GetSpace(_device.Root + @"\server"), sizes[0] - sizes[1] - 100000, sizes[0] - sizes[1] + 100000);
        }

        [Fact]
        public void StagingCopiesTheChangedApplicationFiles()
        {
            TestDevice.Write(Program("changed.dll"), "old");
            TestDevice.Write(Program("same.dll"), "same");
            // changed.dll differs from its program copy while same.dll is identical, so only
            // changed.dll should be staged.
            var list = _device.Save(TestDevice.Manifest("1.0", _device.Entry("changed.dll", "new") + _device.Entry("same.dll", "same") + Installer()));
            _device.Download(list);

            _device.Stage(list);

            Assert.Equal("new", File.ReadAllText(Staged("changed.dll")));
            Assert.False(File.Exists(Staged("same.dll")));
            Assert.False(File.Exists(Staged("FinalInstaller.exe")));
            Assert.True(File.Exists(Path.Combine(_device.Folders.CommonBinFolder, "FinalInstaller.exe")));
            // Progress entries read "message percent" as TestDevice records them, so the final
            // "-1" means the message carried no percentage.
            Assert.Contains("Installing to " + _device.Folders.ProgramRootUpdates + " 100", _device.Progress);
            Assert.Equal("Install Complete - ready for reboot -1", _device.Progress.Last());
        }

        [Fact]
        public void StagingResumesFromTheSavedListAfterAReboot()
        {
            // The quote and ampersand in the name check that escaping survives saving the list and
            // reading it back.
            var list = _device.Save(TestDevice.Manifest("1.0", _device.Entry("a&b\".dll", "amp") + Installer()));
            _device.Download(list);
            // One PreInstall and one copy call leave staging partly done, as if the device
            // rebooted mid-way.
            list.PreInstall(_device, true);
            list.ContinueCopyForInstall(_device, true);
            // unchanged now, so only the saved list still holds it
            File.Copy(Path.Combine(list.Folder, "a&b\".dll"), Program("a&b\".dll"));

            // A fresh UpgradeList read from the saved manifest stands in for the state after the
            // reboot, and it is expected to still stage the file.
            _device.Stage(new UpgradeList(_device.ManifestPath("1.0"), _device.Folders));

            Assert.True(File.Exists(Staged("a&b\".dll")));
        }

        [Fact]
        public void ACorruptSourceResetsTheInstallAndTheDownload()
        {
            var list = _device.Save(TestDevice.Manifest("1.0", _device.Entry("a.dll", "good") + Installer()));
            _device.Download(list);
            list.PreInstall(_device, true);
            // Changing the downloaded file after PreInstall means its content no longer matches
            // the manifest hash.
            File.WriteAllText(Path.Combine(list.Folder, "a.dll"), "evil");

            // After two copy calls the test expects preinstall undone, nothing staged, the
            // download flag cleared and a.dll offered again for download.
            list.ContinueCopyForInstall(_device, true);
            list.ContinueCopyForInstall(_device, true);

            Assert.False(list.PreInstallComplete);
            Assert.False(File.Exists(Staged("a.dll")));
            Assert.False(new PersistedUpgradeStatus(_device.Folders).IsSet(list.TheVersion, UpgradeStatus.Download));
            Assert.Equal("a.dll", list.NextFileToDownload(_device).Name);
        }

        [Fact]
        public void FinalInstallSetsSystemFilesRunsInstallsAndWritesTheRegistry()
        {
            var windows = Path.Combine(_device.Root, "Windows");
            TestDevice.Write(Path.Combine(windows, "keep.txt"), "mine");
            TestDevice.Write(Path.Combine(windows, "old.txt"), "old");
            var setup = Path.Combine(_device.Root, "server", "setup.exe");
            // Compiles a small executable at server\setup.exe that writes "<its own path>.ran"
            // when it runs. Finding that file in list.Folder shows the Run entry executed it from
            // there.
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = setup },
                "class Setup { static void Main() { System.IO.File.WriteAllText(System.Reflection.Assembly.GetEntryAssembly().Location + \".ran\", \"ran\"); } }");
            Assert.False(compiled.Errors.HasErrors);
            var files = _device.Entry(Path.Combine(windows, "set.txt"), "set")
                + _device.Entry(Path.Combine(windows, "keep.txt"), "theirs", "SetIfMissing")
                + _device.Entry(Path.Combine(windows, "missing.txt"), "added", "SetIfMissing")
                + $"<file action=\"Delete\">{Path.Combine(windows, "old.txt")}</file>"
                + _device.Entry("app.cab", "cab", "Install")
                + TestDevice.EntryFor("setup.exe", setup, "Run")
                + Installer();
            // There is no type attribute, so the value is written as a String.
            var registry = @"<entry key=""HKEY_CURRENT_USER\Software\Upgrader2Tests"" name=""Installed"">1.0</entry>";
            var list = _device.Save(TestDevice.Manifest("1.0", files, registry));
            _device.Download(list);
            _device.Stage(list);
            try
            {
                Assert.True(list.FinalInstall(OsVersion.Unknown));

                Assert.Equal("set", File.ReadAllText(Path.Combine(windows, "set.txt")));
                // SetIfMissing keeps the device's existing keep.txt but creates missing.txt.
                Assert.Equal("mine", File.ReadAllText(Path.Combine(windows, "keep.txt")));
                Assert.Equal("added", File.ReadAllText(Path.Combine(windows, "missing.txt")));
                Assert.False(File.Exists(Path.Combine(windows, "old.txt")));
                // The Install entry is expected to leave the cab's full path in wceload.log inside
                // the list folder and to remove the cab.
                Assert.Equal(Path.Combine(list.Folder, "app.cab"), File.ReadAllText(Path.Combine(list.Folder, "wceload.log")).Trim());
                Assert.False(File.Exists(Path.Combine(list.Folder, "app.cab")));
                Assert.True(File.Exists(Path.Combine(list.Folder, "setup.exe.ran")));
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Upgrader2Tests"))
                    Assert.Equal("1.0", key.GetValue("Installed"));
                Assert.True(new PersistedUpgradeStatus(_device.Folders).IsSet(list.TheVersion, UpgradeStatus.Finalinstall));
            }
            finally
            {
                // Passing false keeps DeleteSubKeyTree from throwing when the key was never
                // created, for example when an assertion failed first.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Upgrader2Tests", false);
            }
        }

        [Fact]
        public void FinishInstallationMovesTheStagedFilesIntoTheProgram()
        {
            TestDevice.Write(Program("changed.dll"), "old");
            TestDevice.Write(Program("same.dll"), "same");
            TestDevice.Write(Program("obsolete.dll"), "obsolete");
            var files = _device.Entry("changed.dll", "new") + _device.Entry("same.dll", "same") + "<file action=\"Delete\">obsolete.dll</file>" + Installer();
            _device.Stage(DownloadedList(files));
            // A file written straight into a staging subfolder checks that subfolders are moved
            // along with the top-level files.
            TestDevice.Write(Staged(Path.Combine("hw", "board.bin")), "board");

            // The upgrade is looked up afresh, as after a reboot.
            var list = new UpgraderUtils(_device.Folders).GetUpgradeListAvailableForInstallation();
            list.FinishInstallation(_device, OsVersion.Unknown);

            Assert.Equal("new", File.ReadAllText(Program("changed.dll")));
            Assert.Equal("same", File.ReadAllText(Program("same.dll")));
            Assert.False(File.Exists(Program("obsolete.dll")));
            Assert.Equal("board", File.ReadAllText(Program(Path.Combine("hw", "board.bin"))));
            // GetFiles is not recursive, so this checks only the top level of the staging folder.
            Assert.Empty(Directory.GetFiles(Staged("")));
            Assert.True(list.IsInstalled());
        }

        [Fact]
        public void FinishInstallationStopsBeforeTouchingTheProgramWhenTheInstallerCopyFails()
        {
            TestDevice.Write(Program("obsolete.dll"), "obsolete");
            var list = DownloadedList("<file action=\"Delete\">obsolete.dll</file>" + Installer());
            // PreInstall runs, then the installer source is overwritten so that its later copy
            // fails the hash check.
            list.PreInstall(_device, true);
            File.WriteAllText(Path.Combine(list.Folder, "FinalInstaller.exe"), "evil");

            // Assert.Throws requires exactly Exception, so a subclass thrown here would fail the
            // test.
            Assert.Throws<Exception>(() => list.FinishInstallation(_device, OsVersion.Unknown));
            // obsolete.dll still exists, showing the Delete entry was never applied.
            Assert.True(File.Exists(Program("obsolete.dll")));
        }

        private UpgradeList DownloadedList(string files)
        {
            var list = _device.Save(TestDevice.Manifest("1.0", files));
            _device.Download(list);
            return list;
        }

        [Fact]
        public void InstallFromMasterCopyEndsWhenNoApplicationFileNeedsStaging()
        {
            TestDevice.Write(Program("same.dll"), "same");
            var system = Path.Combine(_device.Root, "Windows", "system.txt");
            var list = DownloadedList(_device.Entry("same.dll", "same") + _device.Entry(system, "system") + Installer());

            // Running on a task with a 60 s wait turns a hang into a failure rather than a stuck
            // test run.
            Assert.True(Task.Run(() => list.InstallFromMasterCopy(_device, OsVersion.Unknown, false)).Wait(TimeSpan.FromSeconds(60)));

            Assert.Equal("system", File.ReadAllText(system));
            // The system file is set, but with no application file to stage the Finalinstall flag
            // stays clear.
            Assert.False(new PersistedUpgradeStatus(_device.Folders).IsSet(list.TheVersion, UpgradeStatus.Finalinstall));
        }

        [Fact]
        public void ACleanInstallFillsAnEmptyProgramFolder()
        {
            Directory.CreateDirectory(_device.Folders.ProgramPath);
            var list = DownloadedList(_device.Entry("a.dll", "a") + _device.Entry("b.dll", "b") + Installer());

            // With the last argument true, the test expects exactly a.dll and b.dll in the program
            // folder and no staging folder left behind.
            list.InstallFromMasterCopy(_device, OsVersion.Unknown, true);

            Assert.Equal(new[] { "a.dll", "b.dll" }, Directory.GetFiles(_device.Folders.ProgramPath).Select(Path.GetFileName).OrderBy(f => f));
            Assert.False(Directory.Exists(Staged("")));
        }

        [Fact]
        public void ASignedManifestIsCheckedAgainstTheKeyHeldInRom()
        {
            // The key file lives at an absolute rooted path. The folder is created only if missing
            // and deleted only in that case.
            const string keyFile = @"\Windows\ticketer_public.xml";
            bool madeWindows = !Directory.Exists(@"\Windows");
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                Directory.CreateDirectory(@"\Windows");
                File.WriteAllText(keyFile, rsa.ToXmlString(false));
                File.SetAttributes(keyFile, FileAttributes.ReadOnly);
                // CheckSignature is static, so it is reset in finally to keep other tests from
                // verifying signatures.
                UpgradeListData.CheckSignature = true;
                try
                {
                    var signed = Sign(rsa, TestDevice.Manifest("1.0", _device.Entry("a.dll", "a")));
                    // Renaming a file after signing breaks the signature, an unsigned manifest is
                    // refused, and the untouched signed one is accepted.
                    Assert.False(new UpgradeListData(_device.Folders).Write(signed.Replace("a.dll", "b.dll"), new Version(0, 0)));
                    Assert.False(new UpgradeListData(_device.Folders).Write(TestDevice.Manifest("1.0", _device.Entry("a.dll", "a")), new Version(0, 0)));
                    Assert.True(new UpgradeListData(_device.Folders).Write(signed, new Version(0, 0)));

                    // Once the key file is no longer read-only, or is gone, the same signed
                    // manifest is refused.
                    File.SetAttributes(keyFile, FileAttributes.Normal);
                    Assert.False(new UpgradeListData(_device.Folders).Write(signed, new Version(0, 0)));
                    File.Delete(keyFile);
                    Assert.False(new UpgradeListData(_device.Folders).Write(signed, new Version(0, 0)));
                }
                finally
                {
                    UpgradeListData.CheckSignature = false;
                    File.Delete(keyFile);
                    if (madeWindows)
                        Directory.Delete(@"\Windows");
                }
            }
        }

        private static string Sign(RSACryptoServiceProvider rsa, string manifest)
        {
            var doc = new XmlDocument();
            doc.LoadXml(manifest);
            // The root element's InnerXml is signed as ASCII bytes with SHA1, and the signature
            // goes hex-encoded into the content_hash_enc attribute.
            var signature = rsa.SignData(Encoding.ASCII.GetBytes(doc.DocumentElement.InnerXml), "SHA1");
            doc.DocumentElement.SetAttribute("content_hash_enc", ArrayUtils.ToHexEnoded(signature));
            return doc.OuterXml;
        }
    }
}
