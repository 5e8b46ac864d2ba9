namespace Calvarex.ObdeNo.DaldaTix.MetaCache
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// What the base station keeps about one unit: the vehicle it is fitted to (from the fleet
	/// server), what the unit reported when it last connected, and the local file lists.
	/// </summary>
	public class VehicleMetaData
	{
		public string Tail = string.Empty;
		public string Make;
		public string Model;
		public string IconSVGPath;

		public string Firmware = string.Empty;
		public string Hardware = string.Empty;
		public string ConfigIdentifierString = string.Empty;
		public DateTime LastConnected = DateTime.MinValue;
		public int TotalFileCount;
		public int NewFileCount;
		public long TotalKB;
		public long UsedKB;

		public bool AutoMode;
		public bool AllDownloaded;
		public string QueuedFirmwareFile;
		public string QueuedConfigFile;

		/// <summary>
		/// Logs the fleet server has received; they may be deleted from the unit.
		/// </summary>
		public List<string> ConfirmedLogFiles = new List<string>();
		public List<string> IgnoredLogFiles = new List<string>();
		public List<string> IgnoredTraceFiles = new List<string>();
	}
}
