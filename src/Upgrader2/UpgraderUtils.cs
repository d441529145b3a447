/*
 * Finds upgrades by treating each immediate subfolder of the upgrade path that holds an upgrade
 * manifest as a candidate, loading a fresh UpgradeList from it on every query. GetFileLists
 * filters these candidates with a caller's predicate and sorts them highest first.
 * GetNewDownloadedBsp and GetUpgradeListAvailableForInstallation build on that list to pick a
 * single upgrade. ProcessZipInsideUpgrade expands a top-level zip inside one upgrade folder and
 * then checks that the expanded file list reports a complete download.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Logging;
using Microsoft.Win32;
using Utilities;
using Interfaces;
using TM1.Interfaces;

namespace Upgrader2
{
    public class UpgraderUtils
    {
        public UpgraderUtils( UpgraderFolders folders)
        {
            Folders = folders;
        }

        public UpgraderFolders Folders { get; private set; }

        private static readonly ILogger Log = LogManager.GetLogger("UpgraderUtils");

        /// <summary>
        /// The search is not recursive: only manifests directly inside each first-level subfolder
        /// count, and a missing upgrade path gives an empty array rather than an error.
        /// </summary>
        private string[] GetUnprocessedFiles()
        {
            List<String> files = new List<string>();
            if (!Directory.Exists(Folders.UpgradePath))
                return files.ToArray();

            DirectoryInfo myDir = new DirectoryInfo(Folders.UpgradePath);
            DirectoryInfo[] folders = myDir.GetDirectories();
            foreach (DirectoryInfo curDir in folders)
            {
                var upgradeManifest = Path.Combine(curDir.FullName, Folders.UpgradeList);
                if (File.Exists(upgradeManifest))
                {
                    files.Add(upgradeManifest);
                }
            }

            return files.ToArray();
        }

        /// <summary>
        /// Returns the first manifest whose version equals the one asked for, or null if there is
        /// none. A manifest that fails to load is not caught here and throws out of this method,
        /// unlike in GetFileLists.
        /// </summary>
        public UpgradeList GetUpgradeList(Version version)
        {
            var upgradeFiles = GetUnprocessedFiles();
            foreach (var file in upgradeFiles)
            {
                var tempList = new UpgradeList(file, Folders);
                if (tempList.TheVersion.Equals(version))
                {
                    return tempList;
                }
            }

            return null;
        }

        /// <summary>
        /// Manifests that throw while loading are logged and left out, so one bad folder does not
        /// stop the others. Swapping the operands in the sort reverses UpgradeList's own
        /// comparison, so element 0 is the one that compares largest.
        /// </summary>
        public List<UpgradeList> GetFileLists(Predicate<UpgradeList> check, string logOp)
        {
            var result = new List<UpgradeList>();
            var files = GetUnprocessedFiles();
            foreach (var file in files)
            {
                try
                {
                    var tempList = new UpgradeList(file, Folders);
                    if (check(tempList))
                    {
                        // we have a downloaded upgrade - hooray
                        Log.Debug("Upgrade " + tempList.TheVersion + " added to list to " + logOp);
                        result.Add(tempList);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to read " + file, ex);
                }
            }

            // sort the results with highest version first
            result.Sort((a, b) => b.CompareTo(a));

            return result;
        }


        /// <summary>
        /// new Version throws if currentVersion is null or not a parsable version string. For
        /// example, with 2.1 current and 2.2 and 2.3 downloaded, 2.3 is visited first and its
        /// folder is returned. Null is returned when nothing is newer.
        /// </summary>
        public string GetNewDownloadedBsp(string currentVersion)
        {
            var files = GetFileLists( f => f.IsDownloadComplete(), "check downloaded");

            // return the folder of the newest one that is newer than the current version
            Version current = new Version(currentVersion);
            Log.Debug("START looking for BSP update for " + Folders.HwFilter + ", current " + current);
            foreach (var upgrade in files.OrderByDescending(d => d.TheVersion))
            {
                if (upgrade.TheVersion.CompareTo(current) > 0)
                {
                    return upgrade.Folder;
                }
            }

            return null;
        }

        // could be 'zip' files that include folder upgrades with single .zip everything
        public void ProcessZipInsideUpgrade(string folder)
        {
            // zip file has to be at top level
            var zipFile = Directory.GetFiles(folder, "*.zip").FirstOrDefault();
            // Only the first zip found directly in the folder is used; a folder with no zip is
            // left unchanged.
            if (zipFile == null)
                return;

            using (var inFile = new FileStream(zipFile, FileMode.Open))
            {
                CompressionHelper.DecompressToDisk( inFile, folder);
            }

            // if we expanded an upgrade in a zip file then expand it again by process the file list
            var nonZippedFileList = Path.Combine(folder, Folders.FileList);
            if (File.Exists(nonZippedFileList))
            {
                // If the expanded file list reports an incomplete download, the unzip is treated
                // as failed.
                var upgradeList = new UpgradeListData( nonZippedFileList, Folders, new NullStatusStore(), false);
                if (!upgradeList.IsDownloadComplete())
                    throw new ApplicationException("unzip failed");
            }
        }

        // just give us a list containing 1, or return null
        public UpgradeList GetUpgradeListAvailableForInstallation()
        {
            // have we finished a download install Pre-Install, been interrupted by reboot, but can finish now?
            var upgradeFiles = GetFileLists( f => f.IsDownloadComplete() && f.PreInstallComplete && f.CopyToIntelStuck && !f.CopyToIntelComplete, "pending copy");

            // The queries run in priority order: a copy that got stuck comes first, then a copied
            // but not finally installed upgrade, then a fully installed one. Each later query runs
            // only when the earlier one found nothing.
            if ( upgradeFiles.Count == 0)
            {
                upgradeFiles = GetFileLists( f => f.IsDownloadComplete() && f.PreInstallComplete && f.CopyToIntelComplete && !f.FinalInstallComplete, "ready to install");

                if ( upgradeFiles.Count == 0)
                {
                    upgradeFiles = GetFileLists( f=> f.IsInstalled(), "final install");
                }
            }

            // should only return one at most
            if (upgradeFiles.Count > 0)
            {
                // check eligibility
                if (upgradeFiles[0].EligibleDate < DateTime.UtcNow)
                {
                    // Only the top candidate's EligibleDate is checked. If that date is still in
                    // the future, null is returned even when lower versions are also candidates.
                    Log.Debug($"Upgrade {upgradeFiles[0].TheVersion} is eligible ({upgradeFiles[0].EligibleDate.ToString("yyyMMdd HHmmss")})");
                    return upgradeFiles[0];
                }
                else
                {
                    Log.Debug($"Upgrade {upgradeFiles[0].TheVersion} not eligible yet ({upgradeFiles[0].EligibleDate.ToString("yyyMMdd HHmmss")})");
                }
            }

            return null;
        }
    }
}
