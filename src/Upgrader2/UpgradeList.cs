using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Xml;
using Microsoft.Win32;
using Logging;
using Utilities;
using TM1.Interfaces;
using Interfaces;

namespace Upgrader2
{
    /// <summary>
    /// Drives one upgrade version through pre-install, copy to the program root updates folder, and
    /// final install, recording each phase in Status so the work can resume after a reboot.
    /// </summary>
    public class UpgradeList : UpgradeListData
    {
        /// <summary>
        /// Each phase flag is null until read, true once Status reports it set, and is also set
        /// directly when this instance completes or resets the phase.
        /// </summary>
        private bool? _preInstallComplete;
        private bool? _finalInstallComplete;
        private bool? _copyToIntelComplete;
        private bool? _copyToIntelStuck;

        private List<CopyFileInfo> _installFiles;
        private int _installFileIndex;

        public UpgradeList(string fullFn, UpgraderFolders folders)
            : base( fullFn, folders)
        {
        }

        /// <summary>
        /// A false result is not cached, so a later call reads Status again and can see a phase
        /// another pass has set since.
        /// </summary>
        public bool PreInstallComplete
        {
            get
            {
                if (_preInstallComplete.HasValue)
                    return _preInstallComplete.Value;

                if (Status.IsSet(TheVersion, UpgradeStatus.Preinstall))
                {
                    _preInstallComplete = true;
                    return true;
                }
                return false;
            }
        }

        public bool FinalInstallComplete
        {
            get
            {
                if (_finalInstallComplete.HasValue)
                    return _finalInstallComplete.Value;

                if (Status.IsSet(TheVersion, UpgradeStatus.Finalinstall))
                {
                    _finalInstallComplete = true;
                    return true;
                }
                return false;
            }
        }

        public bool CopyToIntelComplete
        {
            get
            {
                if (_copyToIntelComplete.HasValue)
                    return _copyToIntelComplete.Value;

                if (Status.IsSet(TheVersion, UpgradeStatus.CopyToIntel))
                {
                    _copyToIntelComplete = true;
                    return true;
                }
                return false;
            }
        }

        public bool CopyToIntelStuck
        {
            get
            {
                if (_copyToIntelStuck.HasValue)
                    return _copyToIntelStuck.Value;

                if (Status.IsSet(TheVersion, UpgradeStatus.CopyToIntelStuck))
                {
                    _copyToIntelStuck = true;
                    return true;
                }
                return false;
            }
        }


        /// <summary>
        /// A null current version counts as not installed rather than throwing.
        /// </summary>
        public bool CheckAlreadyInstalled(Version current)
        {
            if (current == null)
                return false;
            return (current == TheVersion);
        }

        /// <summary>
        /// Every phase must be complete, download included, so a stuck copy never counts as
        /// installed.
        /// </summary>
        public bool IsInstalled()
        {
            return IsDownloadComplete() && PreInstallComplete && CopyToIntelComplete && FinalInstallComplete;
        }

        // do those bits that need to be done before it is safe to reboot
        public void PreInstall(IBackgroundProgress progress, bool noDelay)
        {
            progress.OnProgress("Pre-Install Phase 1 " + TheVersion, 0);

            if (!Directory.Exists(Folders.ProgramPath))
            {
                Log.Warn("No existing application in " + Folders.ProgramPath);
                Directory.CreateDirectory(Folders.ProgramPath);
            }

            _preInstallComplete = true;
            Status.SetStatus(TheVersion, UpgradeStatus.Preinstall, true);
        }

        /// <summary>
        /// A list saved by an earlier run is reused as is, so a resume after reboot skips the
        /// installer copy and the rescan; the index always restarts at zero and already copied
        /// files are skipped later by hash.
        /// </summary>
        private bool CalculateFilesToCopyToIntel()
        {
            _installFiles = LoadInstallFilesData();
            if (_installFiles == null)
            {
                // get the full upgrade files location
                string upgradeFilesFolder = Path.Combine(Folders.UpgradePath, TheVersion.ToString());
                string fromInstaller = Path.Combine(upgradeFilesFolder, Folders.FinalInstaller);

                // must also copy the FinalInstaller to the \windows folder first
                string toInstaller = Path.Combine(Folders.CommonBinFolder, Folders.FinalInstaller);
                // The installer is copied with skip-if-same and a hash check, so an identical copy
                // already in place is not replaced.
                if (!SafeFileCopy(fromInstaller, toInstaller, true, true, true))
                    return false;

                // get the full updates path - copy new files here first
                string destination = Path.Combine(Folders.ProgramRootUpdates, TheVersion.ToString());
                if (!Directory.Exists(destination))
                {
                    Directory.CreateDirectory(destination);
                }

                // Only files whose current program copy is missing or differs are listed, so an
                // unchanged file is never staged again.
                _installFiles = GetListOfFilesToCopy(destination, Folders.ProgramPath);

                // sort them by descending size
                _installFiles = _installFiles.OrderByDescending(f => f.Source.Length).ToList();

                // the FinalInstaller has already been copied above, so take it out of the list
                _installFiles.RemoveAll(f => f.Source.Name.Equals(Folders.FinalInstaller, StringComparison.OrdinalIgnoreCase));

                // Written after the installer entry is removed, so a resumed run never copies the
                // installer again.
                WriteInstallFilesData();
            }

            _installFileIndex = 0;

            return true;
        }

        /// <summary>
        /// On failure the partial file is deleted, so the next load rebuilds the list rather than
        /// reading broken XML.
        /// </summary>
        private void WriteInstallFilesData()
        {
            string fullFn = Path.Combine(Path.Combine(Folders.StatusPath, TheVersion.ToString()), Folders.InstallFilesData);
            try
            {
                using (var outFile = new StreamWriter(fullFn, false))
                {
                    outFile.WriteLine("<copyFileInfo>");
                    foreach (var fileInfo in _installFiles)
                    {
                        outFile.WriteLine(fileInfo.ToXml());
                    }
                    outFile.WriteLine("</copyFileInfo>");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                if (File.Exists(fullFn))
                    File.Delete(fullFn);
            }
        }

        /// <summary>
        /// Returns null when there is no saved list or it cannot be parsed; an unreadable file is
        /// deleted so the list gets rebuilt.
        /// </summary>
        private List<CopyFileInfo> LoadInstallFilesData()
        {
            string fullFn = Path.Combine(Path.Combine(Folders.StatusPath, TheVersion.ToString()), Folders.InstallFilesData);

            if (!File.Exists(fullFn))
                return null;

            try
            {
                var retVal = new List<CopyFileInfo>();

                using( var inFile = File.OpenRead(fullFn))
                using (var reader = new XmlTextReader(inFile))
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == CopyFileInfo.XmlNodeName)
                        {
                            retVal.Add( new CopyFileInfo(reader));
                        }
                    }
                }

                return retVal;
            }
            catch (Exception err)
            {
                Log.Error(err);
                File.Delete(fullFn);
                return null;
            }
        }

        private List<CopyFileInfo> GetListOfFilesToCopy( string destination, string programPath)
        {
            var retVal = new List<CopyFileInfo>();
            // first get a list of the files we need to copy to intel
            foreach (var curFile in _files)
            {
                if (curFile.IsApplicationFile() && curFile.Action == UpgradeFile.Actions.Set)
                {
                    // if already there is md5 in programPath and diff from new file, add, otherwise skip

                    string source = Path.Combine(Folder, curFile.Name);

                    string currentFile = Path.Combine(programPath, curFile.Name);

                    if (!File.Exists(currentFile) ||
                        !CheckDestinationIntegrity(source, currentFile, true))
                    {
                        // simpler to use complete file name rather than build it from the existing segments
                        var fileInfo = new CopyFileInfo(source, Path.Combine(destination, curFile.Name));
                        retVal.Add(fileInfo);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Sizes are compared first, so a size mismatch never needs a hash of either file.
        /// </summary>
        private bool CheckDestinationIntegrity(string srcFullFn, string destFullFn, bool checkSourceMd5AgainstFilelist)
        {
            // fast check - size
            string fileName = Path.GetFileName(srcFullFn);
            long srcSize = new FileInfo(srcFullFn).Length;
            long destSize = new FileInfo(destFullFn).Length;
            if (srcSize != destSize)
            {
                Log.Debug($"Size mismatch for {fileName}: src: {srcSize} vs dest: {destSize}");
                return false;
            }

            // slow check - MD5 
            string srcMd5 = null;
            // The file list hash is taken for the source when the flag is set, saving a read of a
            // large source; an empty hash falls back to hashing the source.
            if (checkSourceMd5AgainstFilelist)
            {
                // optimisation - if there's a value supplied in the list use that
                foreach (var file in _files)
                {
                    if (file.Name.Equals(fileName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        srcMd5 = file.Hash;
                        break;
                    }
                }
            }

            // didn't know about this one beforehand
            bool computed = false;
            if (String.IsNullOrEmpty(srcMd5))
            {
                srcMd5 = UpgradeFile.ComputeHash(srcFullFn);
                computed = true;
            }

            string destMd5 = UpgradeFile.ComputeHash(destFullFn);

            bool retVal = (destMd5 == srcMd5);
            if (!retVal)
            {
                Log.Debug($"Hash mismatch for {fileName}: src: {srcMd5} vs dest: {destMd5} ({computed})");
            }

            return retVal;
        }

        /// <summary>
        /// The bad copy is always removed; the source is only checked against the file list when
        /// checkSourceMd5 is set.
        /// </summary>
        private void HandleCorruptFileCopy( string srcFullFn, string dest, bool checkSourceMd5)
        {
            Log.Debug(dest + " failed MD5 check - deleting");

            if (File.Exists(dest))
                File.Delete(dest);

            if ( !checkSourceMd5)
                return;

            string srcMd5 = UpgradeFile.ComputeHash( srcFullFn);

            // find its MD5 in the file list
            string fileListMd5 = string.Empty;
            string fileName = Path.GetFileName(srcFullFn);
            UpgradeFile thisFile = null;
            foreach (var file in _files)
            {
                if (file.Name.Equals(fileName, StringComparison.InvariantCultureIgnoreCase))
                {
                    thisFile = file;
                    fileListMd5 = file.Hash;
                    break;
                }
            }

            // A source that matches its listed hash means only the copy went wrong, so the
            // download stays complete and a later pass just copies again.
            if (srcMd5 == fileListMd5)
                return;

            // otherwise source file is corrupt as well
            Log.Debug(srcFullFn + " found corrupt when copying");

            // set status 'download incomplete', but keep existing file list etc
            _copyToIntelComplete = false;
            // All three install phases are reset, so the whole install reruns once the file is
            // downloaded again.
            Status.SetStatus(TheVersion, UpgradeStatus.CopyToIntel, false);
            _finalInstallComplete = false;
            Status.SetStatus(TheVersion, UpgradeStatus.Finalinstall, false);
            _preInstallComplete = false;
            Status.SetStatus(TheVersion, UpgradeStatus.Preinstall, false);

            string source_dir = Path.GetDirectoryName(srcFullFn);
            // remove the corrupt file
            if (File.Exists(srcFullFn))
                File.Delete(srcFullFn);

            // remove it from the filelist so it gets re-downloaded (but only for our folder!)
            if (source_dir == this.Folder)
            {
                Log.Debug( "Flagging to re-download " + srcFullFn);
                if (thisFile != null)
                    thisFile.ResetStatus();
                _downloadComplete = false;
                Status.SetStatus(TheVersion, UpgradeStatus.Download, false);
            }
        }

        private bool SafeFileCopy(string srcFullFn, string destFullFn, bool checkSourceMd5)
        {
            return SafeFileCopy(srcFullFn, destFullFn, checkSourceMd5, false, false);
        }

        /// <summary>
        /// The copy goes to a .temp file and replaces the destination only after it passes the
        /// integrity check, so a bad copy never overwrites a good one.
        /// </summary>
        private bool SafeFileCopy(string srcFullFn, string destFullFn, bool checkSourceMd5, bool skipIfSame, bool checkHashWhenSkipping)
        {
            // remove any old temp files
            if (File.Exists(destFullFn + ".temp"))
                File.Delete(destFullFn + ".temp");

            string destDir = Path.GetDirectoryName(destFullFn);
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);     // can throw but what else do we do?
            }

            // check if its already there (dependent upon flag)
            if (skipIfSame && File.Exists(destFullFn))
            {
                // With checkHashWhenSkipping false, any existing destination counts as already
                // copied, whatever its content.
                if (!checkHashWhenSkipping || CheckDestinationIntegrity(srcFullFn, destFullFn, true))
                {
                    Log.Debug("Already present: " + destFullFn);
                    return true;
                }
            }

            try
            {
                File.Copy(srcFullFn, destFullFn + ".temp", true);
            }
            catch (IOException)
            {
                Log.Warn("IOException while copying upgrade file - corrupt?");
                throw;
            }

            // assume that data cannot get corrupted across folders (to check source)

            if (!CheckDestinationIntegrity(srcFullFn, destFullFn + ".temp", checkSourceMd5))
            {
                HandleCorruptFileCopy(srcFullFn, destFullFn + ".temp", checkSourceMd5);
                return false;
            }

            // The old destination is deleted before the move, since File.Move fails if the target
            // exists.
            try
            {
                if (File.Exists(destFullFn))
                    File.Delete(destFullFn);

                // copy to original location
                File.Move(destFullFn + ".temp", destFullFn);
            }
            catch (UnauthorizedAccessException)
            {
                Log.Error("Cannot access file " + destFullFn);

                // if this is one of the system folders, just give up and carry on
                // otherwise return fail
                foreach (string sysFolder in Folders.SystemFolders)
                {
                    if (destFullFn.Contains(sysFolder))
                        return true;
                }
                return false;
            }

            return true;
        }

        // copy a few files every time it is called
        public bool ContinueCopyForInstall(IBackgroundProgress progress, bool throwOnStuck)
        {
            if (_installFiles == null)
            {
                progress.OnProgress("Preparing to install to " + Folders.ProgramRootUpdates, 0);

                // tidy up old stuff
                if (Directory.Exists(Folders.TMOldFolder))
                {
                    Directory.Delete(Folders.TMOldFolder, true);
                }

                // build a list of the files that we want to copy
                // using the full upgrade filename
                CalculateFilesToCopyToIntel();

                // chance to give up
                return false;
            }

            // check the space available on the intel drive
            // this call returns in kB after rounding down - it can show -1 if copying nothing
            long spaceAvailableInKb = FolderUtils.GetSpace(Folders.ProgramRoot);

            // skip any files that are too big for space available
            // size is in bytes
            while (_installFileIndex < _installFiles.Count)
            {
                var file = _installFiles[_installFileIndex];
                // Keeps about 1 MB spare: a 5,000,000 byte file is 4882 kB, plus 1024 kB is 5906,
                // so it needs more than 5906 kB free.
                if ((file.Source.Length / 1024) + 1024L < spaceAvailableInKb)
                {
                    break;
                }
                Log.Debug($"Skip copy to Intel {file.Source.FullName} - insufficient space");
                // A skipped file is passed over for the rest of this run and marks the copy as
                // stuck once the list is done.
                file.IsSkipped = true;
                _installFileIndex++;
            }

            // OK, we're ready to go, set the file indexes to 'safe' array values first
            if (_installFileIndex < _installFiles.Count)
            {
                //save destination path as we'll use it twice
                string destinationPath = Path.GetDirectoryName(_installFiles[_installFileIndex].Destination);
                if ( !Directory.Exists(destinationPath))
                {
                    Directory.CreateDirectory(destinationPath);
                }

                // copy the files - _installFileIndex is unchanged if it fails
                Log.Debug("Copying file " + _installFiles[_installFileIndex].ToString());
                // If the copy fails the index stays the same, so the next call tries the same file
                // again.
                if (SafeFileCopy(_installFiles[_installFileIndex].Source.FullName, _installFiles[_installFileIndex].Destination, true, true, false))
                {
                    _installFileIndex++;
                }

                // calc status
                int percent = _installFileIndex * 100 / _installFiles.Count;

                progress.OnProgress("Installing to " + Folders.ProgramRootUpdates, percent);

                return false; // still more to go
            }
            else
            {
                // Have we moved them all to Intel yet - if so we're ready for reboot
                // are any 'IsSkipped'
                if ( _installFiles.Any( f => f.IsSkipped))
                {
                    Log.Debug("Copy to Intel stuck for version " + TheVersion);
                    _copyToIntelStuck = true;
                    Status.SetStatus(TheVersion, UpgradeStatus.CopyToIntelStuck, true);

                    progress.OnProgress("Install Stuck - not enough space", -1);

                    if (throwOnStuck)
                        throw new ApplicationException("Not enough space");

                    return false; // force the app to stop here - needs reboot
                }

                Log.Debug("Copy to Intel completed for version " + TheVersion);
                _copyToIntelComplete = true;
                Status.SetStatus(TheVersion, UpgradeStatus.CopyToIntel, true);

                progress.OnProgress("Install Complete - ready for reboot", -1);

                return true;
            }
        }

        // this must only be called after Copy To Intel complete
        public bool FinalInstall(Interfaces.Device.OsVersion os)
        {
            // do a last check that we've got everything in copy to intel
            if ( !CopyToIntelComplete)
            {
                Log.Debug("Should not call Final Install - Copy to Intel not completed for version " + TheVersion);
                return false;
            }

            // this is likely to alter the download folder, so save string whilst it is correct
            string downloadFolder = this.Folder;

            // Application files are left to the staged copy; the Install and Run actions apply to
            // every file, application or not.
            foreach (var file in _files)
            {
                if (!file.IsApplicationFile())
                {
                    if (file.Action == UpgradeFile.Actions.Set)
                    {
                        Log.Debug("Copying file " + file.Name);
                        // move it from download folder to required folder
                        if (!SafeFileCopy(Path.Combine(downloadFolder, file.Name), file.FullName, true))
                            return false;
                    }
                    if (file.Action == UpgradeFile.Actions.SetIfMissing)
                    {
                        Log.Debug("SetIfMissing file " + file.Name);
                        if (!FileExists(file.FullName))
                        {
                            Log.Debug("Copying file " + file.Name);
                            // move it from download folder to required folder
                            if (!SafeFileCopy(Path.Combine(downloadFolder, file.Name), file.FullName, true))
                                return false;
                        }
                        else
                        {
                            Log.Debug("file already exists:" + file.Name);
                        }
                    }

                    if (file.Action == UpgradeFile.Actions.Delete)
                    {
                        if (File.Exists(file.FullName))
                        {
                            Log.Debug("Deleting file " + file.FullName);
                            File.Delete(file.FullName);
                        }
                    }
                }
                // actually installing means moving it to a known folder first and then processing
                // this materially helps resilience in a reboot
                if (file.Action == UpgradeFile.Actions.Install)
                {
                    if (!InstallCab(Path.Combine(downloadFolder, file.Name)))
                        return false;
                }

                if (file.Action == UpgradeFile.Actions.Run)
                {
                    if (!Run(Path.Combine(downloadFolder, file.Name)))
                        return false;
                }
            }

            ProcessRegistry(os);

            _finalInstallComplete = true;
            Status.SetStatus(TheVersion, UpgradeStatus.Finalinstall, true);
           
            // try to ensure that the registry has been flushed before we're done
            Registry.LocalMachine.Flush();
            Registry.ClassesRoot.Flush();
            Registry.CurrentUser.Flush();
            Registry.Users.Flush();
            System.Threading.Thread.Sleep(1000);

            return true;
        }

        /// <summary>
        /// An access error counts as existing, so SetIfMissing never overwrites a file it cannot
        /// inspect.
        /// </summary>
        private static bool FileExists(string file)
        {
            try
            {
                return new FileInfo( file).Exists;
            }
            catch( UnauthorizedAccessException)
            {
                // redirected to a zip file mounted as a folder - treat as 'exists'
                return true;
            }
        }

        /// <summary>
        /// Each phase is skipped if Status already has it, so this can resume part way; stuck
        /// copies throw because throwOnStuck is true.
        /// </summary>
        public void InstallFromMasterCopy(IBackgroundProgress progress, Interfaces.Device.OsVersion os, bool cleanInstall)
        {
            if (!PreInstallComplete)
            {
                PreInstall(progress, true);
            }
            while (!CopyToIntelComplete)
            {
                ContinueCopyForInstall( progress, true);
            }
            if (!FinalInstallComplete)
            {
                FinalInstall(os);

                if (!FinalInstallComplete)
                    throw new ApplicationException("Install failed");
            }

            // ensure that the program path is correct
            if (cleanInstall)
            {
                // delete the existing contents
                if (Directory.Exists(Folders.ProgramPath))
                {
                    // Directory.Delete without recursion throws on a non-empty folder, so this
                    // only works when the program folder is empty.
                    Directory.Delete(Folders.ProgramPath);
                }
                Directory.Move(Path.Combine(Folders.ProgramRootUpdates, TheVersion.ToString()), Folders.ProgramPath);
            }

            // reset the states so that we flag completion
            Status.SetStatus(TheVersion, UpgradeStatus.Preinstall, false);
            Status.SetStatus(TheVersion, UpgradeStatus.CopyToIntelStuck, false);
            Status.SetStatus(TheVersion, UpgradeStatus.CopyToIntel, false);
            Status.SetStatus(TheVersion, UpgradeStatus.Finalinstall, false);
        }


        /// <summary>
        /// Outdated program files are removed before copying, so a file deleted here may be
        /// replaced by its staged copy when the folder is moved.
        /// </summary>
        public void FinishInstallation( IBackgroundProgress progress, Interfaces.Device.OsVersion os)
        {
            // Calc list of files to copy
            if (!CalculateFilesToCopyToIntel())
                throw new Exception("Install failed");

            // now remove any files that are in the current version listed to be removed
            RemoveOutdatedProgramFiles();

            // Copy files to Intel until full or complete
            while (!CopyToIntelComplete)
            {
                ContinueCopyForInstall( progress, true);
            }

            // do all the final install steps
            if (!FinalInstallComplete)
            {
                FinalInstall(os);

                if (!FinalInstallComplete)
                    throw new Exception("Install failed");
            }

            // ensure that the folder root is correct
            // always use a folder move as we can then do any hardware specific work there first
            MoveFolderContents( new DirectoryInfo( Path.Combine(Folders.ProgramRootUpdates, TheVersion.ToString())), Folders.ProgramPath);
        }

        /// <summary>
        /// Files already at the destination are overwritten; missing destination folders are
        /// created.
        /// </summary>
        private void MoveFolderContents(DirectoryInfo source, string destination)
        {
            Directory.CreateDirectory(destination);

            // move files in source directly to destination
            foreach (var file in source.GetFiles())
            {
                // ensure we don't fail on existing file
                string outFilePath = Path.Combine(destination, file.Name);
                if (File.Exists(outFilePath))
                {
                    Log.Debug("Overwriting " + outFilePath);
                    File.Delete(outFilePath);
                }
                Log.Debug("Moving " + file.FullName + " to " + outFilePath);
                File.Move(file.FullName, outFilePath);
            }

            // recurse into folders
            foreach (var subdir in source.GetDirectories())
            {
                MoveFolderContents(subdir, Path.Combine(destination, subdir.Name));
            }

        }

        private void RemoveOutdatedProgramFiles()
        {
            // start by deleting any files listed to be deleted
            foreach (var curFile in _files)
            {
                if (curFile.IsApplicationFile() && curFile.Action == UpgradeFile.Actions.Delete)
                {
                    string inFilePath = Path.Combine(Folders.ProgramPath, curFile.Name);
                    if (File.Exists(inFilePath))
                    {
                        Log.Debug("Deleting file " + inFilePath);
                        File.Delete(inFilePath);
                    }
                }
            }

            // remove the same files that we copied
            foreach( var file in _installFiles)
            {
                string inFilePath = Path.Combine(Folders.ProgramPath, file.Source.Name);
                if (File.Exists(inFilePath))
                {
                    Log.Debug("Deleting file " + inFilePath);
                    File.Delete(inFilePath);
                }
            }
        }

        private bool Run(string file)
        {
            Process process = null;
            try
            {
                process = Process.Start(file, "");
                if (process == null)
                {
                    Log.Error("Failed to run " + file);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to run " + file, ex);
                return false;
            }

            process.WaitForExit();

            return true;
        }

        private bool InstallCab(string file)
        {
            Process process = null;
            try
            {
                // /delete 1 means 'parse the cab, delete on success'
                process = Process.Start("wceload", "/delete 1 /noui \"" + file + "\"");
                if (process == null)
                {
                    Log.Error("Failed to install " + file);
                    return false;
                }

            }
            catch (Exception ex)
            {
                Log.Error("Failed to install " + file, ex);
                return false;
            }
            process.WaitForExit();

            return true;
        }

        private bool CopyFolder(DirectoryInfo sourceDir, string destDir, bool withSleeps, bool skipExisting, IBackgroundProgress progress, bool checkSourceMd5)
        {
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            FileInfo[] files = sourceDir.GetFiles();
            // copy them slowly to allow messages to get to TM
            int count = 0;
            foreach (var fileInfo in files)
            {
                // each one is 5Mb - work out how many pauses we need
                if (withSleeps && (count % 2 == 0))
                {
                    System.Threading.Thread.Sleep(2000);
                }
                string destPath = Path.Combine(destDir, fileInfo.Name);
                if ( !skipExisting || !File.Exists(destPath))
                {
                    bool retVal = SafeFileCopy(fileInfo.FullName, destPath, checkSourceMd5);

                    Log.Debug($"Copy {fileInfo.FullName} to {destPath}, result: {retVal}");
                    if (!retVal)
                        return false;
                    ++count;
                }

                if (progress != null)
                {
                    // Counts only the files actually copied, so skipped existing files hold the
                    // percentage down; an empty folder has no loop and no division.
                    int percent = count * 100 / files.Length;
                    progress.OnProgress("", percent);
                }
            }

            DirectoryInfo[] subDirs = sourceDir.GetDirectories();
            foreach (DirectoryInfo curDir in subDirs)
            {
                if (!CopyFolder(curDir, Path.Combine(destDir, curDir.Name), withSleeps, skipExisting, progress, checkSourceMd5))
                {
                    return false;
                }
            }

            return true;
        }

        public void ProcessRegistry(Interfaces.Device.OsVersion os)
        {
            // keep a list of registry keys that got written to
            var keysTouched = new List<RegistryKey>();

            // now process the registry elements
            foreach (var entry in _registry)
            {
                try
                {
                    var key = entry.Apply();
                    // Each touched key is kept once, so it is flushed only once after every entry
                    // is applied.
                    if (key != null && !keysTouched.Contains(key))
                    {
                        keysTouched.Add(key);
                    }
                }
                catch (Exception err)
                {
                    // A failed entry is logged and skipped so the remaining entries are still
                    // applied.
                    Log.Error("Failed to apply registry entry " + entry.Key, err);
                }
            }

            // ensure that everything is flushed out nicely
            foreach (var key in keysTouched)
            {
                RegistryUtils.FlushRegistry(key);
            }
        }
    }

    public class CopyFileInfo
    {
        public const string XmlNodeName = "c";

        public FileInfo Source { get; private set; }
        public string Destination { get; private set; }

        public bool IsSkipped { get; set; }

        public CopyFileInfo(string source, string destination)
        {
            Source = new FileInfo( source);
            Destination = destination;
        }

        /// <summary>
        /// Expects the reader to be on a "c" element carrying s (source) and d (destination)
        /// attributes, as written by ToXml.
        /// </summary>
        public CopyFileInfo(XmlTextReader element)
        {
            Source = new FileInfo(element.GetAttribute("s"));
            Destination = element.GetAttribute("d");
        }

        public override string ToString()
        {
            return $"{Source.FullName} to {Destination}";
        }

        public string ToXml()
        {
            return $"<{XmlNodeName} s=\"{System.Security.SecurityElement.Escape(Source.FullName)}\" d=\"{System.Security.SecurityElement.Escape(Destination)}\" />";
        }
    }
}
