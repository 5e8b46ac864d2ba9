namespace Calvarex.ObdeNo.DaldaTix
{
	using Calvarex.Common.REST;
	using Calvarex.Common.DeviceAPI;
	using Calvarex.Common.Utilities;
	using Calvarex.ObdeNo.DaldaTix.MetaCache;
	using System;
	using System.Threading;

	/// <summary>
	/// Uploads downloaded logs to the fleet server on a worker thread. A log is kept in the
	/// metadata store until the server has it, so failed uploads are tried again every retry
	/// interval, on ManualRetry, or when another log is added.
	/// </summary>
	public class LogFileUploader : IDisposable
	{
		private const int RETRY_INTERVAL_MS = 5 * 60 * 1000;

		private readonly MetaDataStore mMeta;
		private readonly AutoResetEvent mWake = new AutoResetEvent(true);
		private readonly Thread mThread;
		private volatile bool mDisposed;

		public event EventHandler StateChanged;

		public LogFileUploader(MetaDataStore meta, string user, string pass, bool testServer, string baseStationName)
		{
			mMeta = meta;
			RestApi.Instance.SetCredentials(user, pass, testServer);
			RestApi.Instance.BaseStationName = baseStationName;
			mThread = new Thread(Run);
			mThread.IsBackground = true;
			mThread.Start();
		}

		/// <summary>
		/// Percent of the current batch uploaded.
		/// </summary>
		public int Progress { get; private set; }

		public bool Busy { get; private set; }

		public int QueuedLogCount
		{
			get { return mMeta.QueuedLogCount; }
		}

		/// <summary>
		/// The unit's serial is "4" and the first four digits of a log's name, as the flight-data
		/// library's ObdeNoFile reads it.
		/// </summary>
		public static string SerialOf(string logName)
		{
			return "4" + logName.Substring(0, 4);
		}

		public void AddLogFile(DeviceFile file)
		{
			mMeta.QueueLogFile(SerialOf(file.Filename), file);
			OnStateChanged();
			mWake.Set();
		}

		public void ManualRetry()
		{
			mWake.Set();
		}

		private void Run()
		{
			while (!mDisposed)
			{
				mWake.WaitOne(RETRY_INTERVAL_MS);
				if (mDisposed)
				{
					break;
				}
				var logs = mMeta.GetLogsToUpload();
				if (logs.Count == 0 || RestApi.Instance.UploadDisabled)
				{
					continue;
				}
				Busy = true;
				for (int i = 0; i < logs.Count && !mDisposed; i++)
				{
					Progress = 100 * i / logs.Count;
					OnStateChanged();
					try
					{
						RestApi.Instance.UploadLogFile(logs[i].Key, logs[i].Value.Filename, logs[i].Value.Bytes);
						mMeta.ConfirmLogFile(logs[i].Key, logs[i].Value.Filename);
					}
					catch (Exception e)
					{
						Logger.ErrorEx("Upload of {0} for ObdeNo {1} failed; it stays queued.", e, logs[i].Value.Filename, logs[i].Key);
					}
				}
				Busy = false;
				Progress = 100;
				OnStateChanged();
			}
		}

		private void OnStateChanged()
		{
			StateChanged?.Invoke(this, EventArgs.Empty);
		}

		public void Dispose()
		{
			mDisposed = true;
			mWake.Set();
		}
	}
}
