namespace Calvarex.ObdeNo.Win
{
	/// <summary>
	/// Receives the progress of a long task, such as a thumb-drive import.
	/// </summary>
	public interface IProgressWatcher
	{
		void ProgressUpdate(string taskKey, string taskLabel, int current, int max);
	}
}
