/*
 * Runs as a Windows service that keeps one connection manager per unit serial in mIONodes.
 * Managers are created both when the USB or TCP listeners report a unit connecting and when a
 * metadata sync lists a serial. OnStart loads settings, builds the metadata store and log
 * uploader, starts the listeners, schedules a server sync every five minutes, and opens a WCF host
 * whose ManagerConnection calls the internal methods here. Those methods look up a manager by
 * serial and queue work on it, while manager events and service state are pushed out through
 * Controller.Dispatcher.Instance. Every read or change of mIONodes takes a lock on the dictionary
 * itself, since listener callbacks, the timer and controller calls may arrive on different
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.ServiceProcess;
using Calvarex.ObdeNo.Win;
using Calvarex.ObdeNo.Win.Serial;
using Calvarex.ObdeNo.Win.Settings;
using Calvarex.ObdeNo.Common;
using Calvarex.ObdeNo.DaldaTix;
using ObdeNoConnection = Calvarex.Common.ObdeNo.ObdeNoConnection;
using ObdeNoUSBSpeed = Calvarex.Common.DeviceAPI.DeviceConstants.USBSpeed;
using SetBaudRateConversation = Calvarex.Common.LFA.SetBaudRateConversation;
using System.ServiceModel;
using System.Diagnostics;
using Calvarex.ObdeNo.WinService.Controller;
using System.Timers;
using Calvarex.ObdeNo.Win.ServiceController;
using ObdeNo.IMUCalibration;
using System.IO;
using Calvarex.Common.REST;

namespace Calvarex.ObdeNo.WinService
{
	/// <summary>
	/// Windows service that finds ObdeNo units over USB and WiFi and keeps one connection manager
	/// per serial. It relays commands from the desktop controller to the units, and status from the
	/// units back to the controller.
	/// </summary>
	public class BaseStationService : ServiceBase, IProgressWatcher
	{

		/// <summary>
		/// The constructor uses NAME as the service name, the project name and the base of the
		/// special log project name.
		/// </summary>
		public const string NAME = "ObdeNoBaseStation_r2";
		public const string DISPLAY_NAME = "Calbefen - ObdeNo Base Station R2";
		public const string DESCRIPTION = "This service monitors the WiFi network for ObdeNo devices and imports flight records from IONodes it discovers.";

		Win.Settings.SettingsManager mSettingsManager;
		public SettingsManager SettingsManager
		{
			get { return mSettingsManager; }
		}

		/// <summary>
		/// This is a System.Timers.Timer, so Elapsed fires on a thread pool thread every
		/// SYNC_INTERVAL milliseconds (5*60*1000 = 300000). It only starts in OnStart.
		/// </summary>
		Timer mMetaSyncTimer = new Timer(SYNC_INTERVAL);
		const int SYNC_INTERVAL = 5*60*1000;  // 5 minutes
		WinMetaDataStore mMeta;

		/// <summary>
		/// Maps a serial to its connection manager. Entries come from NewObdeNoConnected and
		/// ResyncMetaAndIONodes.
		/// </summary>
		Dictionary<string, ObdeNoConnectionManager> mIONodes = new Dictionary<string, ObdeNoConnectionManager>();

		LogFileUploader mLogFileUploader;
		ThumbDriveImporter mThumbDriveImporter;

		/// <summary>
		/// Hosts Controller.ManagerConnection. It is null before OnStart and again after OnStop.
		/// </summary>
		ServiceHost mServiceHost = null;

		/// <summary>
		/// Null while USB is disabled in settings. SetUSBListening creates it and drops it.
		/// </summary>
		FTDISerialListener mUSBListener;
		TCPListener mTCPListener;


		// This should not go here, but this is a quick fix
		string mTracePath;

		private IContainer components = null;

		/// <summary>
		/// InitializeComponent sets ServiceName to "Service1", so ServiceName must be assigned
		/// after it. The project name is set before the logger and settings manager are built from
		/// CalvarexApplication.
		/// </summary>
		public BaseStationService()
		{
			InitializeComponent();
			ServiceName = NAME;
			CalvarexApplication.Project = NAME;
			Logger.SetSpecialProject(NAME + ".service", false, false);

			mSettingsManager = new SettingsManager(CalvarexApplication.ProjectRoot);
		}

		#region Service Start/Stop

		protected override void OnStart(string[] args)
		{
			FileVersionInfo v = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
			Logger.Info("Version: " + v.ProductVersion);

			var settings = SettingsManager.Load();
			// mMeta and mLogFileUploader are built before the listeners start because
			// CreateObdeNoConnectionManager passes both to every new manager.
			mMeta = new WinMetaDataStore(settings.Username, settings.Password, settings.TestServerEnabled, settings.BaseStationName);
			mMeta.VehicleMetaUpdated += mMeta_VehicleMetaUpdated;
			mLogFileUploader = new LogFileUploader(mMeta, settings.Username, settings.Password, settings.TestServerEnabled, settings.BaseStationName);
			mLogFileUploader.StateChanged += mLogFileUploader_StateChanged;
			SetUSBListening();
			SetWiFiListening();

			// The first server sync runs on a thread pool thread, so OnStart returns without
			// waiting for it. Service state is sent once the sync finishes.
			System.Threading.ThreadPool.QueueUserWorkItem(o =>
			{
				mMeta.SyncWithServer();
				SendServiceState();
			});

			mMetaSyncTimer.Elapsed += mMetaSyncTimer_Elapsed;
			mMetaSyncTimer.Start();

			// Closes any host left from an earlier start before a new one is built.
			if (mServiceHost != null)
			{
				mServiceHost.Close();
			}

			// ManagerConnection reaches this service through a static property, so the property is
			// assigned before the host opens and starts taking calls.
			Controller.ManagerConnection.BaseStationService = this;
			mServiceHost = new ServiceHost(typeof(Controller.ManagerConnection));

			mServiceHost.Open();



			Logger.Info("Service Started");
		}

		/// <summary>
		/// Copies the serials of connected managers into a new list under the lock, so callers can
		/// iterate the result without holding it.
		/// </summary>
		List<string> GetConnectedSerialNumbers()
		{
			List<string> serials = new List<string>();
			lock (mIONodes)
			{
				foreach (var connection in mIONodes.Values)
				{
					if (connection.isConnected)
					{
						serials.Add(connection.Serial);
					}
				}
			}
			return serials;
		}
		/// <summary>
		/// Runs on a timer thread every five minutes and then pushes fresh service state to the
		/// controller.
		/// </summary>
		void mMetaSyncTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			mMeta.SyncWithServer();
			SendServiceState();
		}

		void mLogFileUploader_StateChanged(object sender, EventArgs e)
		{
			SendServiceState();
		}

		void SetWiFiListening()
		{
			var settings = mSettingsManager.Load();

			// Restart if enabled and port has changed
			if (mTCPListener != null && mTCPListener.Port != settings.WiFiPort || (mTCPListener != null && !settings.WiFiEnabled))
			{
				// Reached when a listener exists and either its port differs from the saved port
				// or WiFi is now disabled, because && binds tighter than ||. The handler is
				// detached so the stopped listener no longer reaches mTCPListener_ListenFailed.
				mTCPListener.Stop();
				mTCPListener.ListenFailed -= mTCPListener_ListenFailed;
				mTCPListener = null;
			}

			// Example: a listener on port 5000 with settings enabled on 5001 is dropped above, and
			// a new one is created here on 5001. With WiFi disabled, only the drop happens.
			if (settings.WiFiEnabled && mTCPListener == null)
			{
				mTCPListener = new TCPListener(NewObdeNoConnected, settings.WiFiPort);				
				mTCPListener.ListenFailed += mTCPListener_ListenFailed;
				mTCPListener.Start();
			}
		}

		/// <summary>
		/// After WiFiEnabled = false is saved, SetWiFiListening sees a listener with WiFi disabled
		/// and stops and drops it. WiFi then stays off until the settings are changed again.
		/// </summary>
		void mTCPListener_ListenFailed(object sender, EventArgs e)
		{
			// Probably means port number is in use. For now, might as well turn it off.  Bad behavior, quick fix.
			var settings = mSettingsManager.Load();
			settings.WiFiEnabled = false;
			mSettingsManager.Save(settings);

			SetWiFiListening();
		}

		/// <summary>
		/// There is no port to compare, so the listener is dropped only when USB is disabled, and
		/// created only when USB is enabled and no listener exists. Repeated calls with unchanged
		/// settings do nothing.
		/// </summary>
		void SetUSBListening()
		{
			var settings = mSettingsManager.Load();

			if (mUSBListener != null && !settings.USBEnabled)
			{
				mUSBListener.Stop();
				mUSBListener = null;
			}

			if (settings.USBEnabled && mUSBListener == null)
			{
				mUSBListener = new FTDISerialListener(NewObdeNoConnected);
				mUSBListener.Start();
			}
		}

		/// <summary>
		/// The sync timer stops first so no new sync is scheduled during shutdown. Logger.Close
		/// runs last so the final message is still written.
		/// </summary>
		protected override void OnStop()
		{
			mMetaSyncTimer.Stop();
			if (mUSBListener != null)
			{
				mUSBListener.Stop();
			}
			if (mTCPListener != null)
			{
				mTCPListener.Stop();
			}

			if (mThumbDriveImporter != null)
			{
				mThumbDriveImporter.Dispose();
			}

			mLogFileUploader.Dispose();

			if (mServiceHost != null)
			{
				// Abort tears the host down without waiting for open calls. The field is reset so
				// a later OnStart builds a fresh host.
				mServiceHost.Abort();
				mServiceHost = null;
			}

			Logger.Info("Service Stopped");
			Logger.Close();
		}

		#endregion

		#region ObdeNo Connect/Disconnect


		/// <summary>
		/// Both listeners call this for each new connection. A known serial keeps its manager and
		/// only receives the new connection, so a unit reconnecting over USB or WiFi reuses its
		/// manager. An unknown serial gets a new manager first.
		/// </summary>
		void NewObdeNoConnected(ObdeNoConnection connection)
		{
			Logger.Info("New ObdeNo Connected.");

			// Now what? We need to get the serial number.  How?  Well, the connection manager will get it.
			string serial = connection.Serial;
			lock (mIONodes)
			{
				if (mIONodes.ContainsKey(serial))
				{
					mIONodes[serial].SetConnection(connection);				
				}
				else
				{
					mIONodes[serial] = CreateObdeNoConnectionManager(serial);
					mIONodes[serial].SetConnection(connection);
				}
			}
		}

		void ObdeNo_ReadoutReceived(object sender, string readout)
		{
			// The sender is the manager that raised the event, and its Serial tags the readout for
			// the controller.
			Controller.Dispatcher.Instance.ObdeNoReadout((sender as ObdeNoConnectionManager).Serial, readout);
		}

		void ObdeNo_DetailsChanged(object sender, ObdeNoConnectionManager.ObdeNoDetailsEventArgs eventArgs)
		{
			// The dispatcher takes a list, so the single changed entry is wrapped in one.
			List<ObdeNoDetails> list = new List<ObdeNoDetails>();
			list.Add(eventArgs.Details);
			Controller.Dispatcher.Instance.ObdeNoDetails(list);
		}
	
		void mMeta_VehicleMetaUpdated(object sender, EventArgs e)
		{
			ResyncMetaAndIONodes();
			SendObdeNoDetails();
		}

		/// <summary>
		/// Starts with every known serial as a removal candidate and strikes off each one the
		/// metadata store still lists. Example: with mIONodes {A, B} and metadata {B, C}, C gets a
		/// new manager and its details are sent, and B stays. A is removed only if its manager is
		/// not connected, so a unit still attached keeps its manager.
		/// </summary>
		void ResyncMetaAndIONodes()
		{
			lock (mIONodes)
			{
				List<string> serialsToRemove = new List<string>();
				serialsToRemove.AddRange(mIONodes.Keys);
			
				foreach (string serial in mMeta.GetSerials())
				{
					if (!mIONodes.ContainsKey(serial))
					{
						// Need I/O MaNode Conneciton manager for this.
						mIONodes[serial] = CreateObdeNoConnectionManager(serial);
						// SendObdeNoDetails locks mIONodes again. C# locks are reentrant on the
						// same thread, so this nested call does not block.
						SendObdeNoDetails(serial);
					}
					else
					{
						serialsToRemove.Remove(serial);
					}
				}

				foreach (string serial in serialsToRemove)
				{
					if (mIONodes.ContainsKey(serial) && !mIONodes[serial].isConnected)
					{
						Logger.Info("Removing deleted ObdeNo: " + serial);
						mIONodes[serial].SetDeleted();
						mIONodes.Remove(serial);
					}
				}
			}
		}

		/// <summary>
		/// Both creation paths go through here, so every manager in mIONodes is a
		/// WinObdeNoConnectionManager with these handlers attached.
		/// </summary>
		ObdeNoConnectionManager CreateObdeNoConnectionManager(string serial)
		{
			var c = new WinObdeNoConnectionManager(serial, mMeta, mLogFileUploader);

			c.CalibrationStateChange += ObdeNo_CalibrationStateChange;
			c.DetailsChanged += ObdeNo_DetailsChanged;
			c.ObdeNoReadout += ObdeNo_ReadoutReceived;

			c.FileDownloaded += ObdeNo_FileDownloaded;
			c.TraceDownloaded += ObdeNo_TraceDownloaded;

			// Read from settings once, at creation. SettingsChanged does not update managers that
			// already exist.
			c.DeleteFilesAfterDownload = mSettingsManager.Load().DeleteAfterCopy;

			return c;
		}

		void ObdeNo_CalibrationStateChange(object sender, CalibrationStateChangeEventArgs e)
		{
			ObdeNoConnectionManager cm = sender as ObdeNoConnectionManager;
			if (cm != null)
			{
				Controller.Dispatcher.Instance.CalibrationStateChanged(cm.Serial, e.State, e.Message);

			}
		}

		void ObdeNo_FileDownloaded(object sender, Calvarex.Common.DeviceAPI.DeviceFile file)
		{
			// Back up, if applicable

			BaseStationSettings settings = mSettingsManager.Load();

			// No backup is made unless backups are enabled and the folder already exists. The
			// folder is never created here.
			if (!settings.BackupEnabled || !System.IO.Directory.Exists(settings.BackupPath))
			{
				return;
			}

			try
			{
				// CombineWithinFolder throws IOException when the name resolves outside the
				// folder. That error and any write error are logged here and do not propagate to
				// the manager that raised the event.
				System.IO.File.WriteAllBytes(CombineWithinFolder(settings.BackupPath, file.Filename), file.Bytes);
			}
			catch (Exception e)
			{
				Logger.ErrorEx("ObdeNo_FileDownloaded had an unhandled exception when trying to backup a file.", e);
			}
		}


		/// <summary>
		/// Writes into the folder last given to DownloadTraceLogs. Before any such call mTracePath
		/// is null, so Path.Combine throws inside the try and the error is logged.
		/// </summary>
		void ObdeNo_TraceDownloaded(object sender, Calvarex.Common.DeviceAPI.DeviceFile file)
		{
			try
			{
				System.IO.File.WriteAllBytes(CombineWithinFolder(mTracePath, file.Filename), file.Bytes);
			}
			catch (Exception e)
			{
				Logger.ErrorEx("ObdeNo_TraceDownloaded had an unhandled exception when trying to write a file.", e);
			}
		}

		/// <summary>
		/// Resolves filename under folder and returns the full path, or throws IOException if the
		/// path lands elsewhere. The added trailing separator keeps a sibling such as C:\Backup2
		/// from passing as inside C:\Backup. Example: folder C:\Backup with ..\x.log resolves to
		/// C:\x.log, which does not start with C:\Backup\, so it throws. An empty folder means the
		/// current directory, and the comparison ignores case.
		/// </summary>
		private static string CombineWithinFolder(string folder, string filename)
		{
			string combined = Path.Combine(folder, filename);
			string root = Path.GetFullPath(folder.Length == 0 ? "." : folder);
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				root += Path.DirectorySeparatorChar;
			}
			string full = Path.GetFullPath(combined);
			if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
			{
				throw new IOException("File name resolves outside the target folder: " + filename);
			}
			return full;
		}

		#endregion

		#region Controller Commands & Events

		/// <summary>
		/// Reapplies both listeners and refreshes the RestApi credentials and name. It then syncs
		/// with the server on the calling thread before reporting state.
		/// </summary>
		internal void SettingsChanged()
		{
			SetWiFiListening();
			SetUSBListening();

			var settings = mSettingsManager.Load();
			RestApi.Instance.SetCredentials(settings.Username, settings.Password, settings.TestServerEnabled);
			RestApi.Instance.BaseStationName = settings.BaseStationName;
			mMeta.SyncWithServer();

			SendServiceState();
		}

		/// <summary>
		/// A null serial sends the details of every manager. Otherwise only the matching manager is
		/// sent, and an unknown serial sends an empty list.
		/// </summary>
		internal void SendObdeNoDetails(string serial = null)
		{
			List<ObdeNoDetails> details = new List<ObdeNoDetails>();

			lock (mIONodes)
			{
				foreach (var cm in mIONodes.Values)
				{
					if (serial == null || (serial != null && cm.Serial == serial))
					{
						details.Add(cm.GetDetails());
					}
				}
			}

			Controller.Dispatcher.Instance.ObdeNoDetails(details);
		}

		internal void SyncMeta()
		{
			mMeta.SyncWithServer();
			SendServiceState();
		}

		internal void UploadFileToObdeNo(String serial, String filename, Byte[] bytes)
		{

			Logger.Info("Upload request: File {0} to be uploaded to ObdeNo {1}.", filename, serial);

			List<ObdeNoDetails> details = new List<ObdeNoDetails>();
			ObdeNoFile.FileType? type = null;

			// GetExtension keeps the dot, so .bin gives Firmware and .cfg gives Config. Contains
			// also matches longer extensions holding those letters, and when both match, the later
			// Config check wins. Any other extension returns before anything is queued or
			// dispatched.
			if (System.IO.Path.GetExtension(filename).Contains("bin"))
			{
				type = ObdeNoFile.FileType.Firmware;
			}

			if (System.IO.Path.GetExtension(filename).Contains("cfg"))
			{
				type = ObdeNoFile.FileType.Config;
			}

			if (!type.HasValue)
			{
				return;
			}

			var cm = GetConnectionManager(serial);
			if (cm != null)
			{
				cm.QueueFileUpload(new ObdeNoFile(filename, bytes, type.Value));
			}
			
			Controller.Dispatcher.Instance.ObdeNoDetails(details);
		}

		internal void DeleteAllLogs(string serial)
		{
			Logger.Info("Deleteing all log files for ObdeNo {0}", serial);
			ObdeNoConnectionManager cm = GetConnectionManager(serial);
			if (cm != null)
			{
				cm.QueueCommand(ObdeNoConnectionManager.ObdeNoCommand.RemoveAllLogs);
			}
		}

		internal void DownloadAllLogs(string serial)
		{
			Logger.Info("Downloading all log files for ObdeNo {0}", serial);
			ObdeNoConnectionManager cm = GetConnectionManager(serial);
			if (cm != null)
			{
				// Order is list, log download, then list again.
				cm.QueueCommand(ObdeNoConnectionManager.ObdeNoCommand.GetDiskUsage);
				cm.QueueCommand(ObdeNoConnectionManager.ObdeNoCommand.DownloadAllLogs);
				cm.QueueCommand(ObdeNoConnectionManager.ObdeNoCommand.GetDiskUsage);
			}
		}

		/// <summary>
		/// mTracePath is one field shared by all units, so ObdeNo_TraceDownloaded writes every
		/// trace file to the path of the last call. The manager also receives the path through
		/// SetTracePath.
		/// </summary>
		internal void DownloadTraceLogs(string serial, string path)
		{
			mTracePath = path;
			Logger.Info("Downloading all trace files for ObdeNo {0} to {1}", serial, path);
			ObdeNoConnectionManager cm = GetConnectionManager(serial);
			if (cm != null)
			{
				cm.SetTracePath(path);
				cm.QueueCommand(ObdeNoConnectionManager.ObdeNoCommand.DownloadTraceLogs);
			}
		}

		/// <summary>
		/// Collects uploader progress, USB driver status and RestApi flags into one snapshot.
		/// FTDIDriverInstalled reports false whenever USB listening is off.
		/// </summary>
		internal void SendServiceState()
		{
			var serviceState = new BaseStationState();
			serviceState.LogUploaderProgress = mLogFileUploader.Progress;
			serviceState.LogUploaderBusy = mLogFileUploader.Busy;
			serviceState.QueuedLogCount = mLogFileUploader.QueuedLogCount;
			serviceState.FTDIDriverInstalled = mUSBListener != null ? mUSBListener.DriverInstalled : false;
			serviceState.CanUpload = !RestApi.Instance.UploadDisabled;
			serviceState.UpdateAvailable = RestApi.Instance.NewVersionAvailable;
			Controller.Dispatcher.Instance.ServiceState(serviceState);
		}

		internal void SetMaintenanceMode(string serial, bool enabled)
		{
			Logger.Info("Setting Maintenance mode ({0}) for ObdeNo {1}", enabled, serial);
			ObdeNoConnectionManager cm = GetConnectionManager(serial);
			if (cm != null)
			{
				cm.QueueCommand(enabled ? ObdeNoConnectionManager.ObdeNoCommand.EnableMaintenanceMode : ObdeNoConnectionManager.ObdeNoCommand.DisableMaintenanceMode);
			}
		}

		internal void SetAutoMode(string serial, bool enabled)
		{
			Logger.Info("Setting Auto mode ({0}) for ObdeNo {1}", enabled, serial);
			ObdeNoConnectionManager cm = GetConnectionManager(serial);
			if (cm != null)
			{
				cm.SetAutoMode(enabled);
			}
		}

		internal void SendQueuedFiles()
		{
			mLogFileUploader.ManualRetry();
		}

		/// <summary>
		/// A USB connection is added to the manually disconnected list, and may be switched to slow
		/// speed before cm.Disconnect runs. The switch happens only for an FTDI stream at protocol
		/// version 260 or later that is not already slow and whose manager is not rebooting.
		/// </summary>
		internal void DisconnectObdeNo(string serial)
		{
			ObdeNoConnectionManager cm = GetConnectionManager(serial);
			if (cm != null && cm.Connection != null)
			{
				var ftdi = cm.Connection as FTDIIONodeConnection;
				if (ftdi != null)
				{
					// Let's implement slow speed on disconnect
					mUSBListener.AddToManuallyDisconnectedList(ftdi);

					var stream = ftdi.Stream as FTDISerialStream;
					if (stream != null && ftdi.ProtocolVersion >= 260 && stream.Speed != ObdeNoUSBSpeed.Slow && !cm.IsRebooting)
					{
						Logger.Info("Switching ObdeNo back to Low Speed.");
						new SetBaudRateConversation(ObdeNoUSBSpeed.Slow).Run(ftdi);
					}
				}

			}

			if (cm != null)
			{
				cm.Disconnect();
			}
		}

		internal void GetReadout(string serial)
		{
			ObdeNoConnectionManager cm = GetConnectionManager(serial);
			if (cm != null)
			{
				cm.QueueCommand(ObdeNoConnectionManager.ObdeNoCommand.GetReadout);
			}
		}

		internal void Cancel(string serial)
		{
			ObdeNoConnectionManager cm = GetConnectionManager(serial);
			if (cm != null)
			{
				cm.Cancel();
			}
		}

		#endregion

		#region IProgressWatcher methods

		/// <summary>
		/// The IProgressWatcher callback, forwarded unchanged to the controller. ImportThumbDrive
		/// hands this service to each importer as its watcher.
		/// </summary>
		public void ProgressUpdate(string taskKey, string taskLabel, int current, int max)
		{
			Controller.Dispatcher.Instance.ProgressUpdate(taskKey, taskLabel, current, max);
		}

		#endregion

		/// <summary>
		/// Only one importer is kept: any previous one is disposed before a new one starts on
		/// folder.
		/// </summary>
		internal void ImportThumbDrive(string folder)
		{
			if (mThumbDriveImporter != null)
			{
				mThumbDriveImporter.Dispose();
			}
			mThumbDriveImporter = new ThumbDriveImporter(folder, mMeta, this);
		}

		internal void QueueFirmwareOrConfig(string serial, string filename, byte[] bytes)
		{
			ObdeNoConnectionManager cm = GetConnectionManager(serial);
			if (cm != null)
			{
				cm.QueueFirmwareOrConfig(serial, filename, bytes);
			}
		}

		internal void DequeueFirmwareOrConfig(string serial, string filename)
		{
			ObdeNoConnectionManager cm = GetConnectionManager(serial);
			if (cm != null)
			{
				cm.DequeueFirmwareOrConfig(filename);
			}
		}

		/// <summary>
		/// Calibration commands go only to WinObdeNoConnectionManager instances. Any other manager
		/// is skipped without a message.
		/// </summary>
		internal void QueueCalibrationCommand(string serial, CalibrationCommands command)
		{
			ObdeNoConnectionManager cm = GetConnectionManager(serial);
			if (cm != null)
			{
				var winCM = cm as WinObdeNoConnectionManager;
				if (winCM != null)
				{
					winCM.QueueCalibrationCommand(command);
				}
			}
		}

		/// <summary>
		/// Scans the managers linearly under the lock. A null serial returns whichever manager the
		/// dictionary enumerates first, or null when the map is empty. An unknown serial returns
		/// null, and the callers check for null before using the result.
		/// </summary>
		internal ObdeNoConnectionManager GetConnectionManager(string serial)
		{
			lock (mIONodes)
			{
				foreach (var cm in mIONodes.Values)
				{
					if (serial == null || (serial != null && cm.Serial == serial))
					{
						return cm;
					}
				}
			}
			return null;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new Container();
			this.ServiceName = "Service1";
		}
	}
}
