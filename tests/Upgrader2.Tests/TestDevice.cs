using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using TM1.Interfaces;
using Upgrader2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Upgrader2.Tests
{
    /// <summary>
    /// A device whose folders all lie under a temporary root, a server folder that files are
    /// downloaded from, and the progress sink that the caller hands in.
    /// </summary>
    public class TestDevice : IDisposable, IBackgroundProgress
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "upgrader-" + Guid.NewGuid().ToString("N"));
        public readonly UpgraderFolders Folders;
        public readonly List<string> Progress = new List<string>();

        public TestDevice()
        {
            Folders = UpgraderFolders.ForTM1(Root);
            Folders.ProgramRoot = Path.Combine(Root, "Intel");
            Folders.ProgramPath = Path.Combine(Root, "Intel", "TM");
            Folders.ProgramRootUpdates = Path.Combine(Root, "Intel", "Updates");
            Folders.CommonBinFolder = Path.Combine(Root, "Intel", "Common", "bin");
            Folders.TMOldFolder = Path.Combine(Root, "Intel", "Updates", "TMOld");
            Directory.CreateDirectory(Path.Combine(Root, "server"));
        }

        public void OnProgress(string message, int percent)
        {
            Progress.Add(message + " " + percent);
        }

        public static void Write(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        /// <summary>
        /// Puts the file on the server and returns its manifest entry; fullName is the name on the
        /// device (a bare name for an application file).
        /// </summary>
        public string Entry(string fullName, string content, string action = "Set")
        {
            string source = Path.Combine(Root, "server", Path.GetFileName(fullName));
            Write(source, content);
            return EntryFor(fullName, source, action);
        }

        public static string EntryFor(string fullName, string source, string action)
        {
            return $"<file action=\"{action}\" hash=\"{UpgradeFile.ComputeHash(source)}\" url=\"{SecurityElement.Escape(source)}\" size=\"{new FileInfo(source).Length}\">{SecurityElement.Escape(fullName)}</file>";
        }

        public static string Manifest(string version, string files, string registry = "", string attributes = "")
        {
            return $"<upgrade version=\"{version}\"{attributes}><fileList>{files}</fileList><registryList>{registry}</registryList></upgrade>";
        }

        public string ManifestPath(string version)
        {
            return Path.Combine(Folders.UpgradePath, version, Folders.UpgradeList);
        }

        /// <summary>Saves the manifest as a freshly downloaded one and loads it.</summary>
        public UpgradeList Save(string manifest)
        {
            var data = new UpgradeListData(Folders);
            Assert.True(data.Write(manifest, new Version(0, 0)));
            return new UpgradeList(ManifestPath(data.TheVersion.ToString()), Folders);
        }

        public void Download(UpgradeList list)
        {
            UpgradeFile file;
            while ((file = list.NextFileToDownload(this)) != null)
                File.Copy(file.Url, Path.Combine(list.Folder, file.Name), true);
            Assert.True(list.IsDownloadComplete());
        }

        /// <summary>Pre-install and copy until ready for reboot, as the caller drives it.</summary>
        public void Stage(UpgradeList list)
        {
            list.PreInstall(this, true);
            for (int i = 0; i < 50 && !list.CopyToIntelComplete; i++)
                list.ContinueCopyForInstall(this, true);
            Assert.True(list.CopyToIntelComplete);
        }

        public void Dispose()
        {
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
        }
    }
}
