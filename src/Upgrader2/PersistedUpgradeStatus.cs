/*
 * Keeps upgrade status flags as empty marker files, with one folder per version under the status
 * path and one file per status name. SetStatus creates or deletes the marker, IsSet checks whether
 * it exists, and RemoveAllStatus deletes the whole version folder recursively.
 */
using System;
using System.IO;
using Logging;

namespace Upgrader2
{
	public class PersistedUpgradeStatus : IUpgradeStatusStore
	{
		static readonly ILogger Log = LogManager.GetLogger ("UpgradeList");

		public PersistedUpgradeStatus (UpgraderFolders folders)
		{
			Folders = folders;
		}

		UpgraderFolders Folders { get; set; }

		string StatusFile(Version ver, UpgradeStatus status)
		{
			string dir = Path.Combine (Folders.StatusPath, ver.ToString ());
			// The version folder is created here so SetStatus can write the marker directly; IsSet
			// creates it too as a side effect.
			if (!Directory.Exists (dir))
				Directory.CreateDirectory (dir);
			dir = Path.Combine (dir, status.ToString ());
			return dir;
		}

		public void RemoveAllStatus(Version ver)
		{
			string dir = Path.Combine (Folders.StatusPath, ver.ToString ());
			if (Directory.Exists (dir))
				Directory.Delete (dir, true);
		}

        public void SetStatus(Version ver, UpgradeStatus status, bool value)
        {
            string statusFile = StatusFile(ver, status);
            if (value){                
                // Close releases the new file's handle at once, leaving only an empty marker.
                File.Create(statusFile).Close();
             }else if (File.Exists(statusFile)){             
                 File.Delete(statusFile);
             }
            Log.Debug("Status " + status + " of " + ver + " is now: " + value);
        }

		public bool IsSet(Version ver, UpgradeStatus status)
		{
			return File.Exists (StatusFile (ver, status));
		}
	}
}
