using System;
using System.IO;
using System.Linq;
using System.Threading;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;
using Calvarex.ObdeNo.DaldaTix;
using Calvarex.ObdeNo.DaldaTix.MetaCache;

namespace Calvarex.ObdeNo.Win
{
	/// <summary>
	/// Imports a folder of logs copied off a unit (a thumb drive) as if they had been downloaded
	/// from it: each log not already confirmed by the fleet server joins its unit's upload queue.
	/// The unit is read from a log's name as LogFileUploader does. Runs on its own thread and reports
	/// progress; Dispose stops it between files.
	/// </summary>
	public class ThumbDriveImporter : IDisposable
	{
		public const string TASK_KEY = "ThumbDriveImport";

		private readonly string mFolder;
		private readonly MetaDataStore mMeta;
		private readonly IProgressWatcher mWatcher;
		private volatile bool mDisposed;

		public ThumbDriveImporter(string folder, MetaDataStore meta, IProgressWatcher watcher)
		{
			mFolder = folder;
			mMeta = meta;
			mWatcher = watcher;
			var thread = new Thread(Import);
			thread.IsBackground = true;
			thread.Start();
		}

		private void Import()
		{
			try
			{
				var logs = Directory.GetFiles(mFolder).Where(f => DeviceFile.ValidFilename(Path.GetFileName(f))).OrderBy(f => f).ToList();
				Logger.Info("Importing {0} logs from {1}.", logs.Count, mFolder);
				for (int i = 0; i < logs.Count && !mDisposed; i++)
				{
					string name = Path.GetFileName(logs[i]);
					string serial = LogFileUploader.SerialOf(name);
					mWatcher.ProgressUpdate(TASK_KEY, "Importing " + name, i, logs.Count);
					if (!mMeta.GetConfirmedLogFiles(serial).Contains(name))
					{
						mMeta.QueueLogFile(serial, new DeviceFile(name, File.ReadAllBytes(logs[i]), DeviceFile.FileType.Log));
					}
				}
				mWatcher.ProgressUpdate(TASK_KEY, "Import complete", logs.Count, logs.Count);
			}
			catch (Exception e)
			{
				Logger.ErrorEx("Importing logs from {0} failed.", e, mFolder);
				mWatcher.ProgressUpdate(TASK_KEY, "Import failed: " + e.Message, 0, 0);
			}
		}

		public void Dispose()
		{
			mDisposed = true;
		}
	}
}
