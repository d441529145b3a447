/*
 * Runs one upgrade from start to finish against a local folder that stands in for the device. It
 * saves the manifest named on the command line, copies each file the upgrade list asks for from
 * its location relative to the manifest, and stages the files. It then looks the upgrade up again,
 * as the device would after a reboot, and finishes the install. The upgrade folders are all
 * redirected under root\Intel. It returns 2 on a wrong argument count, 1 when any step throws, and
 * 0 on success.
 */
using System;
using System.IO;
using Interfaces.Device;
using Logging;
using TM1.Interfaces;
using Upgrader2;

namespace Example
{
    /// <summary>
    /// Plays the device application: saves an upgrade manifest, downloads its files, stages them,
    /// then, as after a reboot, finishes the install under a device root folder.
    /// </summary>
    public class Program : IBackgroundProgress
    {
        public void OnProgress(string message, int percent)
        {
            // Any negative percent, not only -1, prints the bare message.
            Console.WriteLine(percent >= 0 ? $"{message} ({percent}%)" : message);
        }

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono Example.exe UpgradeList.xml DEVICE_ROOT");
                return 2;
            }
            // The manifest path becomes an absolute file URI so that each file's Url, relative or
            // absolute, can be resolved against it in the download loop.
            var manifest = new Uri(Path.GetFullPath(args[0]));
            var root = Path.GetFullPath(args[1]);
            // the root folder stands for the device's root, so relative system paths land under it
            Directory.CreateDirectory(root);
            Directory.SetCurrentDirectory(root);
            LogManager.LogFile = Path.Combine(root, "upgrade.log");

            // These override the ForTM1 defaults. TMOldFolder is built from ProgramRootUpdates, so
            // it has to be set after it.
            var folders = UpgraderFolders.ForTM1(root);
            folders.ProgramRoot = Path.Combine(root, "Intel");
            folders.ProgramPath = Path.Combine(folders.ProgramRoot, "TM");
            folders.ProgramRootUpdates = Path.Combine(folders.ProgramRoot, "Updates");
            folders.CommonBinFolder = Path.Combine(folders.ProgramRoot, "Common", "bin");
            folders.TMOldFolder = Path.Combine(folders.ProgramRootUpdates, "TMOld");
            var progress = new Program();

            try
            {
                var data = new UpgradeListData(folders);
                // Passing 0.0 as the installed version means no manifest version is older than the
                // one already installed.
                if (!data.Write(File.ReadAllText(manifest.LocalPath), new Version(0, 0)))
                    throw new ApplicationException("manifest refused");

                var list = new UpgradeList(Path.Combine(data.Folder, folders.UpgradeList), folders);
                UpgradeFile file;
                // NextFileToDownload returns null once nothing is left to fetch; overwrite is true
                // so that a file already present does not make File.Copy throw.
                while ((file = list.NextFileToDownload(progress)) != null)
                    File.Copy(new Uri(manifest, file.Url).LocalPath, Path.Combine(list.Folder, file.Name), true);
                if (!list.IsDownloadComplete())
                    throw new ApplicationException("download incomplete");

                list.PreInstall(progress, false);
                // Staging is driven by repeated calls until CopyToIntelComplete is set.
                while (!list.CopyToIntelComplete)
                    list.ContinueCopyForInstall(progress, true);

                // after the reboot
                var ready = new UpgraderUtils(folders).GetUpgradeListAvailableForInstallation();
                if (ready == null)
                    throw new ApplicationException("no upgrade ready to install");
                // Unknown is the only OsVersion member.
                ready.FinishInstallation(progress, OsVersion.Unknown);

                Console.WriteLine($"Installed version {ready.TheVersion} in {folders.ProgramPath}");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Upgrade failed: " + ex.Message);
                return 1;
            }
        }
    }
}
