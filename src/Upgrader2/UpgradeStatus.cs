namespace Upgrader2
{
	/// <summary>
	/// The phases of an upgrade; PersistedUpgradeStatus uses the names as file names.
	/// </summary>
	public enum UpgradeStatus
	{
		Download,
		Preinstall,
		CopyToIntel,
		CopyToIntelStuck,
		Finalinstall
	}
}
