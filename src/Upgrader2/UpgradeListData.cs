/*
 * Holds one upgrade list: an <upgrade> element with a version, an optional eligibility time and
 * signature, and child lists of files and registry items. Write decodes incoming XML and keeps it
 * only if it has entries and is newer than the running product. It then saves the XML under
 * UpgradePath/version and reads it back from disk. The path-taking constructors read an existing
 * list and delete it if it cannot be read. NextFileToDownload and IsDownloadComplete ask each
 * UpgradeFile whether it is ready in the list's own folder, and record completion in the status
 * store. Remove deletes the list, its program updates folder and its stored status. CompareTo
 * orders lists by version.
 */
using System;
using System.IO;
using System.Xml;
using System.Security.AccessControl;
using System.Collections.Generic;
using TM1.Interfaces;
using System.Globalization;
using Utilities;
using Logging;

namespace Upgrader2
{
    public class UpgradeListData : IComparable
    {
        /// <summary>
        /// Only the constructor that takes just folders reads this default; the four-argument
        /// constructor takes the value explicitly.
        /// </summary>
        public static bool CheckSignature = false;
        private bool _checkSignature;

        static protected readonly ILogger Log = LogManager.GetLogger("UpgradeList");

        protected string _upgradeListFullFn;
        protected List<UpgradeFile> _files;
        protected List<RegistryItem> _registry;
        /// <summary>
        /// Only a true value is ever cached; a false result is recomputed on every call.
        /// </summary>
        protected bool? _downloadComplete;

        public UpgraderFolders Folders { get; set; }

        // Persisted State File of Upgrade
        protected IUpgradeStatusStore Status { get; set; }

        public DateTime EligibleDate { get; private set; }

        public UpgradeListData(string fullFn, UpgraderFolders folders, IUpgradeStatusStore statusStore, bool checkSignature)
        {
            _checkSignature = checkSignature;
            Folders = folders;
            Status = statusStore;
            TryRead(fullFn);
        }

        public UpgradeListData(UpgraderFolders folders)
        {
            _checkSignature = CheckSignature;
            Folders = folders;
            Status = new PersistedUpgradeStatus(Folders);
        }

        public UpgradeListData(string fullFn, UpgraderFolders folders)
            : this(folders)
        {
            TryRead(fullFn);
        }

        /// <summary>
        /// The path is stored before Read so that Remove can find the folder on failure. The
        /// exception is rethrown, so the caller never gets a half-read object.
        /// </summary>
        private void TryRead(string fullFn)
        {
            _upgradeListFullFn = fullFn;
            try
            {
                Read();
            }
            catch (Exception ex)
            {
                // If we can't Read the file then delete and let us go again
                Log.Error("Problem with upgrade " + fullFn + " - deleting", ex);
                Remove();
                throw;
            }
        }

        /// <summary>
        /// The directory that holds the list file, which is also where its files are downloaded.
        /// </summary>
        public string Folder
        {
            get { return Path.GetDirectoryName(_upgradeListFullFn); }
        }

        public Version TheVersion { get; set; }

        private void Read()
        {
            var doc = new XmlDocument();
            doc.Load(_upgradeListFullFn);
            Decode(doc.SelectNodes("upgrade")[0]);
        }

        public bool Write(string xml, Version currentProductVersion)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return Write(doc.SelectNodes("upgrade")[0], currentProductVersion);
        }

        /// <summary>
        /// Decode runs first; if it fails, false is returned and nothing is saved.
        /// _upgradeListFullFn may still be null in that log line when called on a new list.
        /// </summary>
        public bool Write(XmlNode upgradeNode, Version currentProductVersion)
        {
            try
            {
                Decode(upgradeNode);
            }
            catch (Exception ex)
            {
                // If nodedoesn;t decode just drop it on the floor
                Log.Error("Failed to decode " + _upgradeListFullFn + " after download, will delete:" + ex.Message);
                return false;
            }

            if (_files.Count > 0 || _registry.Count > 0)
            {
                if (TheVersion > currentProductVersion)
                {
                    SaveFile(upgradeNode);
                    Status.SetStatus(TheVersion, UpgradeStatus.Download, false);
                    Status.SetStatus(TheVersion, UpgradeStatus.Preinstall, false);
                    Status.SetStatus(TheVersion, UpgradeStatus.Finalinstall, false);
                    return true;
                }
                else
                    Log.Debug("Ditched upgrade " + TheVersion +
                              " older than current version " + currentProductVersion);
            }
            else
                Log.Debug("Empty upgrade " + TheVersion + " not saved");
            return false;
        }

        private void SaveFile(XmlNode xml)
        {
            var folder = Path.Combine(Folders.UpgradePath, TheVersion.ToString());
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            _upgradeListFullFn = Path.Combine(folder, Folders.UpgradeList);
            using (XmlWriter writer = XmlWriter.Create(_upgradeListFullFn))
            {
                xml.WriteTo(writer);
                writer.Flush();
                writer.Close();
            }

            // load to switch text from XML to structure
            Read();
        }

        private void Decode(XmlNode node)
        {
            // Every Decode starts from empty lists and EligibleDate = MinValue, so a re-read
            // replaces the earlier content instead of appending to it. EligibleDate stays MinValue
            // when eligibleAfter is absent.
            _files = new List<UpgradeFile>();
            _registry = new List<RegistryItem>();
            EligibleDate = DateTime.MinValue;

            string outerSignature = null;
            foreach (XmlAttribute att in node.Attributes)
            {
                if (att.Name.Equals("version", StringComparison.OrdinalIgnoreCase))
                    TheVersion = new Version(att.Value);

                if (att.Name.Equals("eligibleAfter", StringComparison.OrdinalIgnoreCase))
                    EligibleDate = DateTime.ParseExact(att.Value, "yyyyMMdd HHmmss", CultureInfo.InvariantCulture);

                if (att.Name.Equals("content_hash_enc", StringComparison.OrdinalIgnoreCase))
                    outerSignature = att.Value;
            }

            // Check the signature
            if (_checkSignature)
            {
                if (string.IsNullOrEmpty(outerSignature))
                    throw new ApplicationException("no signature in upgradelist");

                // The signature is checked against node.InnerXml, that is, the child lists'
                // markup.
                FileHelper.CheckTicketerSignature(outerSignature, node.InnerXml);
            }

            foreach (XmlNode n in node.ChildNodes)
            {
                string nodeName = n.LocalName;
                if (nodeName.Equals("fileList", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (XmlNode fileNode in n)
                    {
                        try
                        {
                            // Attributes are read before the children, so TheVersion is already
                            // set when each file's target program path is built.
                            var file = new UpgradeFile(fileNode.OuterXml, Folders.GetProgramPath(TheVersion));
                            _files.Add(file);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error parsing " + _upgradeListFullFn + " with xml " + fileNode.OuterXml, ex);
                            // One bad entry aborts the whole decode. TryRead then deletes the
                            // list, and Write returns false.
                            throw new Exception("Error parsing " + _upgradeListFullFn + " with xml " + fileNode.OuterXml);
                        }
                    }
                }
                if (nodeName.Equals("registryList", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (XmlNode regNode in n)
                    {
                        try
                        {
                            var registryItem = new RegistryItem(regNode.OuterXml);
                            _registry.Add(registryItem);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error parsing " + _upgradeListFullFn + " with xml " + regNode.OuterXml, ex);
                            throw new Exception("Error parsing " + _upgradeListFullFn + " with xml " + regNode.OuterXml);
                        }
                    }
                }
            }
            if (TheVersion == null)
                throw new Exception("Invalid format: No version number");
        }

        // This will delete current list and its files, probably because there were errors
        public void Remove()
        {
            Log.Debug("Removing all files associated with filelist: " + TheVersion);

            // Downloaded files live in this same folder, so they are deleted together with the
            // list.
            var folder = Path.GetDirectoryName(_upgradeListFullFn);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);

            // a list that failed before its version was read has nothing more to remove
            if (TheVersion == null)
                return;

            folder = Path.Combine(Folders.ProgramRootUpdates, TheVersion.ToString());
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);

            Status.RemoveAllStatus(TheVersion);
        }

        public bool IsDownloadComplete()
        {
            if (_downloadComplete.HasValue && _downloadComplete.Value)
                return _downloadComplete.Value;

            // The persisted flag lets later runs skip hashing every file.
            if (Status.IsSet(TheVersion, UpgradeStatus.Download))
            {
                _downloadComplete = true;
                return true;
            }
            foreach (var file in _files)
            {
                // IsReady may copy a matching installed file or delete a bad download as a side
                // effect. The loop stops at the first file that is not ready.
                if (!file.IsReady(Folder))
                    return false;
            }

            Log.Debug(TheVersion + " is fully downloaded");
            _downloadComplete = true;
            Status.SetStatus(TheVersion, UpgradeStatus.Download, true);
            return true;
        }

        public UpgradeFile NextFileToDownload(IBackgroundProgress progress)
        {
            int i = 0;
            foreach (var file in _files)
            {
                if (!file.IsReady(Folder))
                {
                    // Check for bad hash
                    if (file.DidHashFail())
                    {
                        Log.Warn("Removing upgrade due to fail of hash (" + TheVersion + ", " + file.Name + ")");
                        Remove();
                        throw new ApplicationException("Upgrade removed");
                    }
                    // Counts only the files before this one. With 4 files and the third not ready,
                    // i is 2 and the result is 200 / 4 = 50.
                    int progressPercentage = (100 * i) / _files.Count;
                    progress.OnProgress("Downloading Files (" + file.Name + ")", progressPercentage);
                    return file;
                }
                i++;
            }
            // Null means every file is ready.
            return null;
        }


        #region IComparable Members

        public int CompareTo(object obj)
        {
            // Throws if obj is not an UpgradeListData or if this list's version is unset.
            return TheVersion.CompareTo(((UpgradeListData)obj).TheVersion);
        }

        #endregion IComparable Members
    }
}
