/*
 * Parses one file entry of an upgrade list, checks that the attributes its action needs are
 * present, and tracks whether a correct copy of the file sits in the download folder. IsReady is
 * the main path. It finds the file, may first copy an already installed copy whose hash matches,
 * then compares the file's MD5 text with Hash. It caches the outcome in nullable flags so later
 * calls skip the disk work. A mismatch deletes the file and sets the flag that DidHashFail
 * reports.
 */
using System;
using System.Xml;
using System.Security.AccessControl;
using System.IO;
using TM1.Interfaces;
using System.Windows;
using Utilities;
using Logging;


namespace Upgrader2
{
	public class UpgradeFile
	{
		static readonly ILogger Log = Logging.LogManager.GetLogger ("UpgradeFile");

        /// <summary>
        /// Enum.Parse matches the action attribute by name, ignoring case. A numeric string also
        /// parses, so "10" gives SetIfMissing.
        /// </summary>
        public enum Actions
        {
            Unknown = 0,
            Set = 1,
            Delete = 2,
            Run = 3,
            Install = 4,
            SetIfMissing = 10
        }

		public Actions Action { get; set; }
		public string Hash { get; set; }
		public string Url { get; set; }
		public int Size { get; set; }
		public string FullName { get; set; }

		public string ComputedHash { get; set; }

		private readonly string _name;
		public string Name{ get { return _name; } }

		/// <summary>
		/// Null means not yet known. Once _fileIsReady is true, IsReady returns at once until
		/// ResetStatus clears it.
		/// </summary>
		private bool? _fileIsReady;
		private bool? _newFileNeeded;
		private bool? _hashFailed;
		private readonly string _targetFolder;

		public UpgradeFile (string xml, string targetFolder)
		{
			_targetFolder = targetFolder;
			var doc = new XmlDocument ();
			doc.LoadXml (xml);
			var files = doc.SelectNodes ("file");

			Action = Actions.Unknown;
			// -1 marks a missing size, so size="-1" is rejected as well.
			Size = -1;
			foreach (XmlNode node in files) {
				foreach (XmlAttribute att in node.Attributes) {
					if (att.Name.Equals ("action", StringComparison.OrdinalIgnoreCase))
						Action = (Actions)Enum.Parse (typeof(Actions), att.Value, true);
					if (att.Name.Equals ("size", StringComparison.OrdinalIgnoreCase))
						Size = int.Parse (att.Value);
					if (att.Name.Equals ("hash", StringComparison.OrdinalIgnoreCase))
						Hash = att.Value;
					if (att.Name.Equals ("url", StringComparison.OrdinalIgnoreCase))
						Url = att.Value;
				}
				FullName = node.InnerText;
				_name = Path.GetFileName (FullName);
			}
			if (string.IsNullOrEmpty (_name))
				throw new Exception ("File with no Name");
			if (Action == Actions.Unknown)
				throw new Exception ("File: " + Name + " has no Action");
			if (Action != Actions.Delete) {
				if (string.IsNullOrEmpty (Hash))
					throw new Exception ("File: " + _name + " has no Hash");
				if (string.IsNullOrEmpty (Url))
					throw new Exception ("File: " + _name + " has no Url");
				if (Size == -1)
					throw new Exception ("File: " + _name + " has no Size");
			}
		}

		public bool DidHashFail()
		{
			return _hashFailed.HasValue && _hashFailed.Value;
		}

		public void ResetStatus()
		{
			// Only the ready flag is cleared; the new-file-needed and hash-failed flags keep their
			// values.
			_fileIsReady = false;
		}

		public bool IsReady(string downloadFolder)
		{
			if (Action == Actions.Delete)
				return true;

			if (_fileIsReady.HasValue && _fileIsReady.Value)
				return true;

			string fn = Path.Combine (downloadFolder, Name);
			// A file downloaded straight into the target folder is found by its relative FullName.
			// Other folders hold files flat, by Name.
			if (downloadFolder == _targetFolder) {
				fn = FileHelper.PathCombine (downloadFolder, FullName);
				if (!File.Exists (fn)) {
					return false;
				}
			} else {
				if (!File.Exists (fn))
				{
					if (_newFileNeeded.HasValue && _newFileNeeded.Value)
						return false;

					// A false result means a matching installed copy was just copied to fn, so the
					// code falls through and hashes it.
					if (CheckIfNewFileNeeded(downloadFolder)) {
						_newFileNeeded = true;
						return false;
					}
				}
			}

			ComputedHash = ComputeHash (fn);
			// string.Equals is ordinal and case-sensitive, so Hash must use the same letter case
			// as ComputeHash's output.
			if (!ComputedHash.Equals (Hash)) {
				Log.Debug ("Bad hash on file " + Name + " computed: " + ComputedHash + " expected: " + Hash);

                 SaveForInvestigation(fn);
				File.Delete (fn);
				_fileIsReady = false;
				_hashFailed = true;
			} else {
				_fileIsReady = true;
				_hashFailed = false;
			}

			return _fileIsReady.Value;
		}

        private void SaveForInvestigation(string fn)
        {
            try
            {
                if (!Directory.Exists("\\Storage Card\\Woodpecker"))
                    return;

                // ignore errors:  maybe there is no storage card present
                File.Copy(fn, "\\Storage Card\\" + Path.GetFileName(fn) + "_" + DateTime.UtcNow.ToString("MMddHHmmss"));
            }
            catch (Exception)
            {                
            }
        }

		public bool CheckHash(string path)
		{
			// Looks for the file flat by Name under path, not by FullName.
			string computedHash = ComputeHash (Path.Combine (path, Name));
			return computedHash.Equals (Hash);
		}

		public bool IsApplicationFile()
		{
			// A FullName with no directory part counts as an application file.
			return string.IsNullOrEmpty (Path.GetDirectoryName (FullName));
		}

		private bool CheckIfNewFileNeeded(string downloadFolder)
		{
			string targetFile;
			// Application files are compared with the copy in the target folder. Other files are
			// compared at FullName exactly as given.
			if (IsApplicationFile ()) {
				targetFile = Path.Combine (_targetFolder, Name);
			} else {
				targetFile = FullName;
			}
			if (!File.Exists (targetFile))
				return true;
			var computedHash = ComputeHash (targetFile);
			if (computedHash.Equals (Hash)) {
				Log.DebugFormat ("File hash for {0} same as existing so copying existing", Name);
				File.Copy (targetFile, Path.Combine (downloadFolder, Name));
				ComputedHash = computedHash;
				_hashFailed = false;
				return false;
			}
			return true;
		}

		public static string ComputeHash(string path)
		{
			return FileHelper.GetMd5OfFile (path, "X1");
		}
	}
}
