namespace Calvarex.ObdeNo.DaldaTix.MetaCache
{
	using Calvarex.Common.DeviceAPI;
	using Calvarex.Common.Utilities;
	using Newtonsoft.Json;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	/// <summary>
	/// The base station's store, kept in a folder: per unit a meta.json (VehicleMetaData), the
	/// queued firmware/config files and the downloaded logs waiting for upload; and the partly
	/// downloaded files, so a download can resume (ILocalFileStorage).
	/// </summary>
	public class MetaDataStore : ILocalFileStorage
	{
		private const string META_FILE = "meta.json";
		private const string QUEUED_DIR = "queued";
		private const string UPLOAD_DIR = "upload";
		private const string PARTIAL_DIR = "partial";

		private readonly string mRoot;
		protected readonly object mLock = new object();

		public event EventHandler VehicleMetaUpdated;

		public MetaDataStore(string root)
		{
			mRoot = root;
			Directory.CreateDirectory(mRoot);
		}

		protected void OnVehicleMetaUpdated()
		{
			VehicleMetaUpdated?.Invoke(this, EventArgs.Empty);
		}

		private string UnitFolder(string serial, string sub = null)
		{
			string folder = Path.Combine(mRoot, Path.GetFileName(serial));
			if (sub != null)
			{
				folder = Path.Combine(folder, sub);
			}
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>
		/// The serials this store holds.
		/// </summary>
		protected IEnumerable<string> StoredSerials()
		{
			return Directory.GetDirectories(mRoot).Select(Path.GetFileName).Where(s => s != PARTIAL_DIR);
		}

		public VehicleMetaData GetVehicleMetaForSerial(string serial)
		{
			lock (mLock)
			{
				string path = Path.Combine(UnitFolder(serial), META_FILE);
				return File.Exists(path) ? JsonConvert.DeserializeObject<VehicleMetaData>(File.ReadAllText(path)) : new VehicleMetaData();
			}
		}

		/// <summary>
		/// Reads, changes and writes back one unit's metadata under the store's lock.
		/// </summary>
		protected void Update(string serial, Action<VehicleMetaData> change)
		{
			lock (mLock)
			{
				VehicleMetaData meta = GetVehicleMetaForSerial(serial);
				change(meta);
				// Written beside meta.json and then put in place: the manager aborts its worker
				// wherever it is, and a half-written meta.json would lock the unit out.
				string path = Path.Combine(UnitFolder(serial), META_FILE);
				File.WriteAllText(path + ".new", JsonConvert.SerializeObject(meta, Formatting.Indented));
				if (File.Exists(path))
				{
					File.Replace(path + ".new", path, null);
				}
				else
				{
					File.Move(path + ".new", path);
				}
			}
		}

		public void SetConnectedInfo(string serial, ObdeNoDetails details)
		{
			Update(serial, m =>
			{
				m.Firmware = details.Firmware;
				m.Hardware = details.Hardware;
				m.ConfigIdentifierString = details.ConfigIdentifier;
				m.LastConnected = details.LastConnected;
				m.TotalFileCount = details.TotalFileCount;
				m.NewFileCount = details.NewFileCount;
				m.TotalKB = details.TotalKB;
				m.UsedKB = details.UsedKB;
			});
		}

		public bool AutoModeEnabled(string serial)
		{
			return GetVehicleMetaForSerial(serial).AutoMode;
		}

		public void SetAutoMode(string serial, bool enabled)
		{
			Update(serial, m => m.AutoMode = enabled);
		}

		public void SetAllDownloaded(string serial, bool allDownloaded)
		{
			Update(serial, m => m.AllDownloaded = allDownloaded);
		}

		#region Firmware and config waiting for the next auto session

		/// <summary>
		/// A name holding "bin" is firmware and one holding "cfg" a config, as for UploadFile; any
		/// other file is not queued.
		/// </summary>
		public void QueueFirmwareOrConfig(string serial, string filename, byte[] bytes)
		{
			string name = Path.GetFileName(filename);
			string extension = Path.GetExtension(name);
			if (!extension.Contains("bin") && !extension.Contains("cfg"))
			{
				Logger.Warn("Not queueing {0} for ObdeNo {1}: neither firmware nor config.", name, serial);
				return;
			}
			lock (mLock)
			{
				File.WriteAllBytes(Path.Combine(UnitFolder(serial, QUEUED_DIR), name), bytes);
				Update(serial, m =>
				{
					if (extension.Contains("bin"))
					{
						m.QueuedFirmwareFile = name;
					}
					else
					{
						m.QueuedConfigFile = name;
					}
				});
			}
		}

		public byte[] ReadQueuedFirmwareOrConfig(string serial, string filename)
		{
			return File.ReadAllBytes(Path.Combine(UnitFolder(serial, QUEUED_DIR), Path.GetFileName(filename)));
		}

		public void DequeueFirmwareOrConfig(string serial, string filename)
		{
			lock (mLock)
			{
				File.Delete(Path.Combine(UnitFolder(serial, QUEUED_DIR), Path.GetFileName(filename)));
				Update(serial, m =>
				{
					if (m.QueuedFirmwareFile == filename)
					{
						m.QueuedFirmwareFile = null;
					}
					if (m.QueuedConfigFile == filename)
					{
						m.QueuedConfigFile = null;
					}
				});
			}
		}

		#endregion

		#region Log lists

		public List<string> GetConfirmedLogFiles(string serial)
		{
			return GetVehicleMetaForSerial(serial).ConfirmedLogFiles;
		}

		public List<string> GetIgnoredLogFiles(string serial)
		{
			return GetVehicleMetaForSerial(serial).IgnoredLogFiles;
		}

		public List<string> GetIgnoredTraceFiles(string serial)
		{
			return GetVehicleMetaForSerial(serial).IgnoredTraceFiles;
		}

		public void IgnoreLogFiles(string serial, List<string> files)
		{
			Update(serial, m => m.IgnoredLogFiles.AddRange(files.Except(m.IgnoredLogFiles)));
		}

		public void IgnoreTraceFiles(string serial, List<string> files)
		{
			Update(serial, m => m.IgnoredTraceFiles.AddRange(files.Except(m.IgnoredTraceFiles)));
		}

		/// <summary>
		/// Files gone from the unit need no confirmation any more.
		/// </summary>
		public void SetFilesDeletedFromObdeNo(string serial, List<string> files)
		{
			Update(serial, m => m.ConfirmedLogFiles.RemoveAll(files.Contains));
		}

		/// <summary>
		/// Files already held locally: for logs, the downloaded logs waiting for upload; for other
		/// directories, the files already in path.
		/// </summary>
		public List<string> GetQueuedFiles(string serial, DeviceConstants.Directory directory, string path)
		{
			if (directory == DeviceConstants.Directory.Log)
			{
				return Directory.GetFiles(UnitFolder(serial, UPLOAD_DIR)).Select(Path.GetFileName).ToList();
			}
			return path != null && Directory.Exists(path) ? Directory.GetFiles(path).Select(Path.GetFileName).ToList() : new List<string>();
		}

		#endregion

		#region Logs waiting for upload

		/// <summary>
		/// Keeps a downloaded log until the fleet server has it.
		/// </summary>
		public void QueueLogFile(string serial, DeviceFile file)
		{
			File.WriteAllBytes(Path.Combine(UnitFolder(serial, UPLOAD_DIR), Path.GetFileName(file.Filename)), file.Bytes);
		}

		/// <summary>
		/// Every log waiting for upload, as (serial, file) pairs.
		/// </summary>
		public List<KeyValuePair<string, DeviceFile>> GetLogsToUpload()
		{
			var logs = new List<KeyValuePair<string, DeviceFile>>();
			foreach (string serial in StoredSerials())
			{
				foreach (string path in Directory.GetFiles(UnitFolder(serial, UPLOAD_DIR)))
				{
					logs.Add(new KeyValuePair<string, DeviceFile>(serial, new DeviceFile(Path.GetFileName(path), File.ReadAllBytes(path), DeviceFile.FileType.Log)));
				}
			}
			return logs;
		}

		public int QueuedLogCount
		{
			get { return StoredSerials().Sum(s => Directory.GetFiles(UnitFolder(s, UPLOAD_DIR)).Length); }
		}

		/// <summary>
		/// The fleet server has the log: it leaves the upload queue and may be deleted from the unit.
		/// </summary>
		public void ConfirmLogFile(string serial, string filename)
		{
			File.Delete(Path.Combine(UnitFolder(serial, UPLOAD_DIR), Path.GetFileName(filename)));
			Update(serial, m =>
			{
				if (!m.ConfirmedLogFiles.Contains(filename))
				{
					m.ConfirmedLogFiles.Add(filename);
				}
			});
		}

		#endregion

		#region ILocalFileStorage

		private string PartialFolder(DeviceConstants.Directory directory)
		{
			string folder = Path.Combine(mRoot, PARTIAL_DIR, directory.ToString());
			Directory.CreateDirectory(folder);
			return folder;
		}

		public Dictionary<string, int> GetPartialFileNames(DeviceConstants.Directory directory)
		{
			return new DirectoryInfo(PartialFolder(directory)).GetFiles().ToDictionary(f => f.Name, f => (int)f.Length);
		}

		public byte[] LoadPartialFile(string filename, DeviceConstants.Directory directory)
		{
			return File.ReadAllBytes(Path.Combine(PartialFolder(directory), Path.GetFileName(filename)));
		}

		public void AppendPartialFile(string filename, byte[] bytes, DeviceConstants.Directory directory)
		{
			using (var stream = new FileStream(Path.Combine(PartialFolder(directory), Path.GetFileName(filename)), FileMode.Append))
			{
				stream.Write(bytes, 0, bytes.Length);
			}
		}

		public void PartialFileCompleted(string filename, DeviceConstants.Directory directory)
		{
			File.Delete(Path.Combine(PartialFolder(directory), Path.GetFileName(filename)));
		}

		#endregion
	}
}
