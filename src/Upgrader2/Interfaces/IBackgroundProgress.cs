namespace TM1.Interfaces
{
	/// <summary>
	/// The caller's progress sink; percent is -1 where there is no percentage.
	/// </summary>
	public interface IBackgroundProgress
	{
		void OnProgress(string message, int percent);
	}
}
