/*
 * Holds the base station's settings as public fields with defaults, and converts them to and from
 * indented JSON with Newtonsoft.Json.
 */
using System;
using Newtonsoft.Json;

namespace Calvarex.ObdeNo.Win.Settings
{
	/// <summary>
	/// The base station's settings, kept by SettingsManager and sent to the controller as JSON.
	/// </summary>
	public class BaseStationSettings
	{
		public string Username = string.Empty;
		public string Password = string.Empty;
		public bool TestServerEnabled;
		public string BaseStationName = Environment.MachineName;

		public bool WiFiEnabled = true;
		public int WiFiPort = 2000;
		public bool USBEnabled = true;

		public bool DeleteAfterCopy;
		public bool BackupEnabled;
		public string BackupPath = string.Empty;

		public static string Serialize(BaseStationSettings settings)
		{
			return JsonConvert.SerializeObject(settings, Formatting.Indented);
		}

		/// <summary>
		/// Newtonsoft creates the object with its field defaults first, so a key missing from the
		/// JSON keeps its default, such as WiFiPort 2000.
		/// </summary>
		public static BaseStationSettings Deserialize(string settings)
		{
			return JsonConvert.DeserializeObject<BaseStationSettings>(settings);
		}
	}
}
