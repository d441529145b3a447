namespace Interfaces.Device
{
	/// <summary>
	/// The device's operating system version, handed in by the caller.
	/// </summary>
	public enum OsVersion
	{
		Unknown
	}
}
