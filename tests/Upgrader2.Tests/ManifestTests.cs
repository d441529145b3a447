/*
 * Tests for saving, finding, downloading and removing upgrade manifests. UpgradeListData.Write
 * checks a manifest against the current version. UpgraderUtils searches the saved manifests, and
 * UpgradeList hands out files to download while PersistedUpgradeStatus keeps the phase flags. Each
 * test runs against a fresh TestDevice. RegistryEntriesAreAppliedAndABadOneSkipped writes to the
 * real HKEY_CURRENT_USER and deletes its key afterwards.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Upgrader2.Tests
{
    public class ManifestTests : IDisposable
    {
        private readonly TestDevice _device = new TestDevice();

        public void Dispose()
        {
            _device.Dispose();
        }

        [Fact]
        public void WriteSavesANewerManifestWithItsStatusResetAndRefusesTheRest()
        {
            var status = new PersistedUpgradeStatus(_device.Folders);
            // A flag is set before the manifest exists, so the test can show that Write clears
            // stale status for that version.
            status.SetStatus(new Version(1, 2), UpgradeStatus.Preinstall, true);
            var entry = _device.Entry("a.dll", "aaa");

            Assert.True(new UpgradeListData(_device.Folders).Write(TestDevice.Manifest("1.2", entry), new Version(1, 1)));
            Assert.True(File.Exists(_device.ManifestPath("1.2")));
            Assert.False(status.IsSet(new Version(1, 2), UpgradeStatus.Preinstall));

            // Refused in turn: 1.0 is older than the current 1.1, 1.3 lists no files, and 1.4 has
            // a file without a hash.
            Assert.False(new UpgradeListData(_device.Folders).Write(TestDevice.Manifest("1.0", entry), new Version(1, 1)));
            Assert.False(new UpgradeListData(_device.Folders).Write(TestDevice.Manifest("1.3", ""), new Version(1, 1)));
            var noHash = "<file action=\"Set\" url=\"x\" size=\"1\">b.dll</file>";
            Assert.False(new UpgradeListData(_device.Folders).Write(TestDevice.Manifest("1.4", noHash), new Version(1, 1)));
            // A refused manifest leaves no version folder behind.
            Assert.False(Directory.Exists(Path.Combine(_device.Folders.UpgradePath, "1.0")));
        }

        [Fact]
        public void SavedManifestsAreFoundAndAnUnreadableOneIsDeleted()
        {
            _device.Save(TestDevice.Manifest("1.0", _device.Entry("a.dll", "a")));
            _device.Save(TestDevice.Manifest("2.0", _device.Entry("a.dll", "b")));
            // The 3.0 file entry has no action, hash, url or size, so the manifest cannot be read
            // and is expected to be deleted by the search.
            TestDevice.Write(_device.ManifestPath("3.0"), "<upgrade version=\"3.0\"><fileList><file>bad</file></fileList></upgrade>");

            var utils = new UpgraderUtils(_device.Folders);
            var lists = utils.GetFileLists(l => true, "test");

            // Lists come back newest first.
            Assert.Equal(new[] { new Version(2, 0), new Version(1, 0) }, lists.Select(l => l.TheVersion));
            Assert.False(Directory.Exists(Path.Combine(_device.Folders.UpgradePath, "3.0")));
            Assert.Equal(new Version(1, 0), utils.GetUpgradeList(new Version(1, 0)).TheVersion);
            Assert.Null(utils.GetUpgradeList(new Version(4, 0)));
        }

        [Fact]
        public void DownloadHandsOutMissingFilesAndCopiesIdenticalProgramFiles()
        {
            TestDevice.Write(Path.Combine(_device.Folders.ProgramPath, "same.dll"), "same");
            var list = _device.Save(TestDevice.Manifest("1.0", _device.Entry("same.dll", "same") + _device.Entry("new.dll", "new")));

            // same.dll matches the program copy, so it is copied locally instead of being handed
            // out; new.dll is offered with one of the two files done, hence 50.
            var file = list.NextFileToDownload(_device);
            Assert.Equal("new.dll", file.Name);
            Assert.Equal("Downloading Files (new.dll) 50", _device.Progress.Last());
            Assert.True(File.Exists(Path.Combine(list.Folder, "same.dll")));
            Assert.False(list.IsDownloadComplete());

            // Here Url is a plain local path, so File.Copy can use it directly.
            File.Copy(file.Url, Path.Combine(list.Folder, file.Name));
            Assert.Null(list.NextFileToDownload(_device));
            Assert.True(list.IsDownloadComplete());
            Assert.True(new PersistedUpgradeStatus(_device.Folders).IsSet(list.TheVersion, UpgradeStatus.Download));
        }

        [Fact]
        public void AFileWhoseHashFailsRemovesTheUpgrade()
        {
            var list = _device.Save(TestDevice.Manifest("1.0", _device.Entry("a.dll", "good")));
            var file = list.NextFileToDownload(_device);
            // The content is the same length but different, so the hash check on the next call
            // fails.
            File.WriteAllText(Path.Combine(list.Folder, file.Name), "bad!");

            Assert.Throws<ApplicationException>(() => list.NextFileToDownload(_device));
            Assert.False(Directory.Exists(list.Folder));
        }

        [Fact]
        public void TheNewestDownloadedBspAboveTheCurrentVersionIsFound()
        {
            var folders = UpgraderFolders.ForBSP("HW1");
            // All three program and upgrade paths share one folder; the status flags go in a
            // subfolder of it.
            folders.UpgradePath = folders.ProgramPath = folders.ProgramRoot = Path.Combine(_device.Root, "BSP");
            folders.StatusPath = Path.Combine(_device.Root, "BSP", "Status");
            foreach (var version in new[] { "1.9", "2.1", "2.0" })
            {
                var data = new UpgradeListData(folders);
                Assert.True(data.Write(TestDevice.Manifest(version, _device.Entry("nk.bin", version)), new Version(0, 0)));
                File.Copy(Path.Combine(_device.Root, "server", "nk.bin"), Path.Combine(data.Folder, "nk.bin"));
            }
            // 2.1 lacks nk.bin and so is not fully downloaded. That leaves 2.0 as the newest
            // complete BSP above 1.0, and none above 2.0.
            File.Delete(Path.Combine(folders.UpgradePath, "2.1", "nk.bin"));
            var utils = new UpgraderUtils(folders);

            Assert.Equal(Path.Combine(folders.UpgradePath, "2.0"), utils.GetNewDownloadedBsp("1.0"));
            Assert.Null(utils.GetNewDownloadedBsp("2.0"));
        }

        [Fact]
        public void AZippedUpgradeIsUnpackedAndItsFileListChecked()
        {
            var folder = Path.Combine(_device.Root, "zipped");
            Directory.CreateDirectory(folder);
            var entry = _device.Entry("a.dll", "zipped content");
            var utils = new UpgraderUtils(_device.Folders);

            // The zip holds FileList.xml, a.dll and sub/b.txt, and is expected to unpack into the
            // folder with its subfolder.
            WriteZip(Path.Combine(folder, "upgrade.zip"), TestDevice.Manifest("1.0", entry), "zipped content");
            utils.ProcessZipInsideUpgrade(folder);
            // ZipArchiveMode.Create opens the file with CreateNew, so the zip must be deleted
            // before it is written again.
            File.Delete(Path.Combine(folder, "upgrade.zip"));
            Assert.Equal("zipped content", File.ReadAllText(Path.Combine(folder, "a.dll")));
            Assert.Equal("sub", File.ReadAllText(Path.Combine(folder, "sub", "b.txt")));

            // This content does not match the hash in FileList.xml, so processing throws.
            WriteZip(Path.Combine(folder, "upgrade.zip"), TestDevice.Manifest("1.0", entry), "other content!");
            Assert.Throws<ApplicationException>(() => utils.ProcessZipInsideUpgrade(folder));
        }

        private static void WriteZip(string path, string fileList, string content)
        {
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var file in new[] { Tuple.Create("FileList.xml", fileList), Tuple.Create("a.dll", content), Tuple.Create("sub/b.txt", "sub") })
                    using (var writer = new StreamWriter(zip.CreateEntry(file.Item1).Open()))
                        writer.Write(file.Item2);
            }
        }

        [Fact]
        public void TheNewestReadyUpgradeIsOfferedOnceEligible()
        {
            var status = new PersistedUpgradeStatus(_device.Folders);
            // eligibleAfter is a UTC timestamp one day ahead, written in the yyyyMMdd HHmmss form.
            var later = DateTime.UtcNow.AddDays(1).ToString("yyyyMMdd HHmmss");
            foreach (var version in new[] { "1.0", "2.0", "3.0" })
            {
                var attributes = version == "3.0" ? $" eligibleAfter=\"{later}\"" : "";
                var list = _device.Save(TestDevice.Manifest(version, "", "<entry key=\"HKEY_CURRENT_USER\\Software\\x\">1</entry>", attributes));
                // All three versions are marked downloaded, preinstalled and copied, which leaves
                // each ready to install.
                foreach (var phase in new[] { UpgradeStatus.Download, UpgradeStatus.Preinstall, UpgradeStatus.CopyToIntel })
                    status.SetStatus(list.TheVersion, phase, true);
            }
            var utils = new UpgraderUtils(_device.Folders);

            // The newest version, 3.0, is not yet eligible, and the test expects null here rather
            // than 2.0.
            Assert.Null(utils.GetUpgradeListAvailableForInstallation());

            // With 3.0 removed, 2.0 becomes the newest ready upgrade.
            new UpgradeList(_device.ManifestPath("3.0"), _device.Folders).Remove();
            Assert.Equal(new Version(2, 0), utils.GetUpgradeListAvailableForInstallation().TheVersion);
        }

        [Fact]
        public void StatusPersistsAcrossInstancesAndRemoveDeletesTheUpgrade()
        {
            var list = _device.Save(TestDevice.Manifest("1.0", _device.Entry("a.dll", "a")));
            // The flag is set through a separate instance, showing that status persists beyond one
            // object.
            new PersistedUpgradeStatus(_device.Folders).SetStatus(list.TheVersion, UpgradeStatus.Preinstall, true);
            var staged = Path.Combine(_device.Folders.ProgramRootUpdates, "1.0");
            Directory.CreateDirectory(staged);

            Assert.True(new UpgradeList(_device.ManifestPath("1.0"), _device.Folders).PreInstallComplete);

            // Remove is expected to delete the manifest folder, the staging folder and the
            // version's flags.
            list.Remove();
            Assert.False(Directory.Exists(list.Folder));
            Assert.False(Directory.Exists(staged));
            Assert.False(new PersistedUpgradeStatus(_device.Folders).IsSet(list.TheVersion, UpgradeStatus.Preinstall));
        }

        [Fact]
        public void RegistryEntriesAreAppliedAndABadOneSkipped()
        {
            var key = @"Software\Upgrader2Tests";
            // Three entries: a plain string; a DWord whose text is not a number; and one with
            // different-case attribute names and a lower-case type. The case-insensitive parsing
            // accepts the last one and stores the int 42.
            var registry = $"<entry key=\"HKEY_CURRENT_USER\\{key}\" name=\"Text\">hello</entry>"
                + $"<entry key=\"HKEY_CURRENT_USER\\{key}\" name=\"Bad\" type=\"DWord\">not a number</entry>"
                + $"<entry KEY=\"HKEY_CURRENT_USER\\{key}\" Name=\"Count\" Type=\"dword\">42</entry>";
            var list = _device.Save(TestDevice.Manifest("1.0", "", registry));
            try
            {
                // The bad entry is expected to be skipped while the other two are still written.
                list.ProcessRegistry(Interfaces.Device.OsVersion.Unknown);

                using (var written = Registry.CurrentUser.OpenSubKey(key))
                {
                    Assert.Equal("hello", written.GetValue("Text"));
                    Assert.Equal(42, written.GetValue("Count"));
                    Assert.Null(written.GetValue("Bad"));
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
        }
    }
}
