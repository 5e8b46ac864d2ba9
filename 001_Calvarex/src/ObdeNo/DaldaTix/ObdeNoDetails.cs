/*
 * Holds one device's connection, storage, logging and queued-file state, filled by the connection
 * manager from the live connection and the metadata store. The JsonProperty names give its
 * serialized form. The manager also deep-copies it by serializing and deserializing through these
 * names, so any field added here must round-trip through Json.NET to survive a copy.
 */
namespace Calvarex.ObdeNo.DaldaTix
{
	using ObdeNoConnectionMethod = Calvarex.Common.DeviceAPI.DeviceConstants.ConnectionMethod;
	using Newtonsoft.Json;
	using System;
	public class ObdeNoDetails
	{
		[JsonProperty("method")]
		public ObdeNoConnectionMethod Method;

		[JsonProperty("progress")]
		public int Progress;

		[JsonProperty("busy")]
		public bool Busy;

		/// <summary>
		/// Kilobyte figures from a disk-usage reply or the store; both stay 0 until one of these
		/// supplies them.
		/// </summary>
		[JsonProperty("total_kb")]
		public long TotalKB;
		[JsonProperty("used_kb")]
		public long UsedKB;
		[JsonProperty("total_files")]
		public int TotalFileCount;

		[JsonProperty("new_files")]
		public int NewFileCount;


		[JsonProperty("logging_expiry")]
		public DateTime LoggingExpiresAt
		{
			get;
			set;
		}


		[JsonProperty("logging_enabled")]
		public bool LoggingEnabled
		{
			get;
			set;
		}

		[JsonProperty("queued_firmware")]
		public String QueuedFirmware
		{
			get;
			set;
		}

		[JsonProperty("queued_config")]
		public String QueuedConfig
		{
			get;
			set;
		}

		[JsonProperty("auto_mode")]
		public bool AutoModeEnabled;

		[JsonProperty("serial")]
		public string Serial = string.Empty;

		[JsonProperty("firmware")]
		public string Firmware = string.Empty;

		[JsonProperty("hardware")]
		public string Hardware = string.Empty;

		[JsonProperty("config_identifier")]
		public string ConfigIdentifier = string.Empty;

		[JsonProperty("tail")]
		public string Tail = string.Empty;

		[JsonProperty("make")]
		public string Make;

		[JsonProperty("model")]
		public string Model;

		[JsonProperty("icon_svg_path")]
		public string IconSVGPath;

		[JsonProperty("state_label")]
		public string StateLabel = string.Empty;

		[JsonProperty("progress_label")]
		public string ProgressLabel = string.Empty;

		/// <summary>
		/// DateTime.MinValue until a connection or the store sets a real time.
		/// </summary>
		[JsonProperty("last_connected")]
		public DateTime LastConnected = DateTime.MinValue;
	}
}
