using System.IO;

namespace Calvarex.ObdeNo.Win.Settings
{
	/// <summary>
	/// Reads and writes the settings file in the project root. Load reads the file every time, so
	/// each caller sees the last saved settings; a missing file gives the defaults.
	/// </summary>
	public class SettingsManager
	{
		public const string FILENAME = "settings.json";

		private readonly string mPath;
		private readonly object mLock = new object();

		public SettingsManager(string projectRoot)
		{
			mPath = Path.Combine(projectRoot, FILENAME);
		}

		public BaseStationSettings Load()
		{
			lock (mLock)
			{
				return File.Exists(mPath) ? BaseStationSettings.Deserialize(File.ReadAllText(mPath)) : new BaseStationSettings();
			}
		}

		public void Save(BaseStationSettings settings)
		{
			lock (mLock)
			{
				File.WriteAllText(mPath, BaseStationSettings.Serialize(settings));
			}
		}
	}
}
