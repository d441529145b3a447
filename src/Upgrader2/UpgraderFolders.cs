/*
 * Holds the device paths and file names the upgrader uses, with TM1 defaults set in the field
 * initializers. Instances come only from the factory methods, which override the update and status
 * paths for a given root or hardware filter.
 */
using System.IO;

namespace Upgrader2
{
	public class UpgraderFolders
	{
		public string HwFilter = null;
		public string ProductName = "TM1";
		public string UpgradePath = @"\Storage Card\Updates\Versions";
		public string StatusPath = @"\Storage Card\Updates\Versions\Status";
		public string ProgramPath = @"\Intel\TM";
		public string ProgramRoot = @"\Intel";
		public string ProgramRootUpdates = @"\Intel\Updates";
		public string UpgradeList = "UpgradeList.xml";
		public string FileList = "FileList.xml";

		public string CommonBinFolder = @"\Intel\Common\bin";
		public string TMOldFolder = @"\Intel\Updates\TMOld";
		public string FinalInstaller = "FinalInstaller.exe";
		public string[] SystemFolders = { @"\Intel\Documents and Settings" };
		public string InstallFilesData = "InstallFiles.xml";


		private UpgraderFolders()
		{

		}


		public static UpgraderFolders ForTM1()
		{
			return new UpgraderFolders ();
		}

		/// <summary>
		/// Only the update and status paths move under the given root; the program paths keep their
		/// defaults.
		/// </summary>
		public static UpgraderFolders ForTM1(string path)
		{
			return new UpgraderFolders() {
				UpgradePath = Path.Combine(path, @"Updates\Versions"),
				StatusPath = Path.Combine(path, @"Updates\Versions\Status")
			};
		}

		public static UpgraderFolders ForBSP(string hwFilter)
		{
			UpgraderFolders f = new UpgraderFolders();
			f.ProductName = "BSP";
			f.HwFilter = hwFilter;
			f.UpgradePath = @"\Storage Card\Updates\BSP\" + hwFilter + @"\Versions";
			f.StatusPath = @"\Storage Card\Updates\BSP\" + hwFilter + @"\Versions\Status";
			// For BSP, program root and program path both point at the upgrade folder.
			f.ProgramRoot = f.UpgradePath;
			f.ProgramPath = f.UpgradePath;
			return f;
		}

		public string GetProgramPath(System.Version theVersion)
		{
			// For example, BSP with version 1.2 gives UpgradePath\1.2, while other products get
			// the fixed ProgramPath.
			if (ProductName == "BSP")
				return Path.Combine(UpgradePath, theVersion.ToString());
			return ProgramPath;
		}
	}
}
