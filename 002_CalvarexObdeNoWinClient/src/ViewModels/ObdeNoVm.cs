/*
 * Mirrors one device, identified by serial, as bindable properties. ControlInterface details and
 * readout events are moved onto the UI dispatcher and filtered by serial. ApplyDetails then copies
 * each changed field and raises PropertyChanged for that field and for every derived property that
 * reads it. Most getters are computed from these fields: connection state, manual-command
 * availability, queue flags, storage text and the logging countdown. Commands forward the serial
 * to ControlInterface and are reflected here only when later details arrive. A timer keeps the
 * countdown label fresh, and Dispose unsubscribes and stops that timer.
 */
using System;
using System.ComponentModel;

using Calvarex.UI.ViewModels;
using Calvarex.ObdeNo.DaldaTix;
using ObdeNoConnectionMethod = Calvarex.Common.DeviceAPI.DeviceConstants.ConnectionMethod;
using Calvarex.ObdeNo.WinClient.Service;

using System.Timers;

namespace Calvarex.ObdeNo.WinClient.ViewModels
{
	/// <summary>
	/// The sort order puts connected devices first, then orders by tail, or by serial when there is
	/// no tail.
	/// </summary>
	public sealed class ObdeNoVM : ViewModelBase, IDisposable, IComparable
	{
		/// <summary>
		/// Deleted is raised instead of applying details when the device reports the Deleted
		/// connection method.
		/// </summary>
		public event EventHandler Deleted;

		private CalibrationWizardVM mCalibrationWizardVM;
		private String mSerial;
		private String mTail;
		private String mMake;
		private String mModel;
		private String mIconSVGPath;
		private String mStateLabel;
		private String mProgressLabel = String.Empty;
		private ObdeNoConnectionMethod mMethod;
		private Int32 mProgress;
		private Boolean mBusy;
		private String mHW;
		private String mFW;
		private String mConfigIdentifier;
		private Boolean mAutoEnabled;
		private Int64 mTotalKB;
		private Int64 mUsedKB;
		private Int32 mTotalFiles;
		private Int32 mNewFiles;
		private String mQueuedConfigFilename;
		private String mQueuedFirmwareFilename;
		/// <summary>
		/// DateTime.MinValue means no connection has been recorded; NeverConnected and
		/// LastConnectedLabel test for it.
		/// </summary>
		private DateTime mLastConnected = DateTime.MinValue;
		private Boolean mLoggingEnabled;
		private DateTime mLoggingExpiresAt = DateTime.UtcNow;
		/// <summary>
		/// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why the handler
		/// marshals to the dispatcher.
		/// </summary>
		private Timer mLoggingTimer;

		private String mReadout;
		private Object mDetailsLock = new Object ();
		private Boolean mReadoutEnabled = true;

		public ObdeNoVM (String serial, ObdeNoDetails details = null)
		{
			this.mSerial = serial;
			// Both subscriptions are to the singleton, so Dispose must remove them to release this
			// instance.
			ControlInterface.Instance.ObdeNoDetails += Instance_ObdeNoDetails;
			ControlInterface.Instance.ObdeNoReadoutReceived += Instance_ObdeNoReadoutReceived;
			if (details != null)
				this.ApplyDetails (details);
			mCalibrationWizardVM = new CalibrationWizardVM (mSerial);
			// No interval is set, so the timer uses the System.Timers.Timer default of 100 ms.
			mLoggingTimer = new Timer ();
			mLoggingTimer.Elapsed += mLoggingTimer_Elapsed;
			mLoggingTimer.Start ();
		}

		public void Dispose ()
		{
			ControlInterface.Instance.ObdeNoDetails -= Instance_ObdeNoDetails;
			ControlInterface.Instance.ObdeNoReadoutReceived -= Instance_ObdeNoReadoutReceived;
			if (mLoggingTimer != null)
			{
				mLoggingTimer.Elapsed -= mLoggingTimer_Elapsed;
                mLoggingTimer.Stop ();
                mLoggingTimer.Dispose ();
            }
            GC.SuppressFinalize (this);
		}

		void mLoggingTimer_Elapsed (object sender, System.Timers.ElapsedEventArgs e)
		{
			// A null App.Current means no application is left to update, so the timer stops
			// itself.
			if (App.Current == null)
			{
				mLoggingTimer.Stop ();
				return;
			}
			if (App.Current.Dispatcher.CheckAccess ())
			{
				// Ticks keep notifying until 5 s after expiry. That covers the tick that turns the
				// label into "" once time runs out; after that, ticks do nothing.
				if (mLoggingExpiresAt > DateTime.UtcNow.AddSeconds (-5))
					NotifyPropertyChanged ("LoggingTimeLabel");
			}
			else
			{
				App.Current.Dispatcher.Invoke (new ElapsedEventHandler (mLoggingTimer_Elapsed), sender, e);
			}
		}

		void Instance_ObdeNoDetails (object sender, ObdeNoDetailsEventArgs eventArgs)
		{
			if (App.Current.Dispatcher.CheckAccess ())
			{
				lock (mDetailsLock)
				{
					// A single event can carry entries for many devices; only entries whose serial
					// matches are used.
					foreach (ObdeNoDetails details in eventArgs.Details)
					{
						if (details.Serial == this.mSerial)
						{
							// If nobody subscribes to Deleted, a Deleted entry is applied like any
							// other details entry.
							if (details.Method == ObdeNoConnectionMethod.Deleted && Deleted != null)
								Deleted (this, new EventArgs ());
							else
								ApplyDetails (details);
						}
					}
				}
			}
			else
			{
				App.Current.Dispatcher.Invoke (new ObdeNoDetailsEventHandler (Instance_ObdeNoDetails), sender, eventArgs);
			}
		}

		void Instance_ObdeNoReadoutReceived (object sender, ReadoutEventArgs eventArgs)
		{
			if (App.Current.Dispatcher.CheckAccess ())
			{
				if (eventArgs.Serial == this.mSerial)
				{
					this.mReadout = eventArgs.Readout;
					// The readout arriving re-enables the button that GetReadout disabled.
					mReadoutEnabled = true;
					NotifyPropertyChanged ("Readout");
					NotifyPropertyChanged ("ReadoutEnabled");
				}
			}
			else
			{
				App.Current.Dispatcher.Invoke (new ReadoutReceivedEventHandler (Instance_ObdeNoReadoutReceived), sender, eventArgs);
			}
		}

		/// <summary>
		/// Each block compares one incoming field with the stored copy. Only when they differ does
		/// it store the new value and notify that property and its dependants, so unchanged fields
		/// cause no rebinding.
		/// </summary>
		void ApplyDetails (ObdeNoDetails details)
		{
			if (this.mMethod != details.Method)
			{
				this.mMethod = details.Method;
				NotifyPropertyChanged ("WiFi");
				NotifyPropertyChanged ("USB");
				NotifyPropertyChanged ("ManualCommandsEnabled");
				NotifyPropertyChanged ("IsWiFiTestModeEnabled");
				NotifyPropertyChanged ("IsConnected");
				NotifyPropertyChanged ("IsDisconnected");
				NotifyPropertyChanged ("LastConnectedLabel");
				NotifyPropertyChanged ("NeverConnected");
				NotifyPropertyChanged ("ConnectedOnce");
				NotifyPropertyChanged ("CanQueueConfig");
				NotifyPropertyChanged ("CanQueueFirmware");
				// A readout belongs to the earlier connection, so it is cleared whenever the
				// connection method changes.
				this.mReadout = "";
				mReadoutEnabled = true;
				NotifyPropertyChanged ("Readout");
				NotifyPropertyChanged ("ReadoutEnabled");
			}
			if (this.mStateLabel != details.StateLabel)
			{
				this.mStateLabel = details.StateLabel;
				NotifyPropertyChanged ("StateLabel");
				NotifyPropertyChanged ("StateVisible");
			}
			if (this.mProgress != details.Progress || this.mProgressLabel != details.ProgressLabel)
			{
				this.mProgress = details.Progress;
				this.mProgressLabel = details.ProgressLabel;
				NotifyPropertyChanged ("ProgressLabel");
				NotifyPropertyChanged ("ProgressValue");
				NotifyPropertyChanged ("ProgressVisible");
			}
			if (this.mAutoEnabled != details.AutoModeEnabled)
			{
				this.mAutoEnabled = details.AutoModeEnabled;
				NotifyPropertyChanged ("IsAuto");
				NotifyPropertyChanged ("IsManual");
				NotifyPropertyChanged ("ManualCommandsEnabled");
				NotifyPropertyChanged ("IsWiFiTestModeEnabled");
				NotifyPropertyChanged ("CanQueueConfig");
				NotifyPropertyChanged ("CanQueueFirmware");
			}
			if (this.mTail != details.Tail)
			{
				this.mTail = details.Tail;
				NotifyPropertyChanged ("Tail");
				NotifyPropertyChanged ("IsNew");
				NotifyPropertyChanged ("IsKnown");
				NotifyPropertyChanged ("DisplayName");
			}
			if (this.mMake != details.Make)
			{
				this.mMake = details.Make;
				NotifyPropertyChanged ("Make");
			}
			if (this.mModel != details.Model)
			{
				this.mModel = details.Model;
				NotifyPropertyChanged ("Model");
			}
			if (this.mIconSVGPath != details.IconSVGPath)
			{
				this.mIconSVGPath = details.IconSVGPath;
				NotifyPropertyChanged ("IconSVGPath");
				NotifyPropertyChanged ("HasIcon");
			}
			if (this.mFW != details.Firmware)
			{
				this.mFW = details.Firmware;
				NotifyPropertyChanged ("FW");
			}
			if (this.mHW != details.Hardware)
			{
				this.mHW = details.Hardware;
				NotifyPropertyChanged ("HW");
			}
			if (this.mConfigIdentifier != details.ConfigIdentifier)
			{
				this.mConfigIdentifier = details.ConfigIdentifier;
				NotifyPropertyChanged ("ConfigIdentifier");
			}
			// Only UsedKB is compared here; TotalKB is copied together with it.
			if (this.mUsedKB != details.UsedKB)
			{
				mTotalKB = details.TotalKB;
				mUsedKB = details.UsedKB;
				NotifyPropertyChanged ("StoragePercent");
				NotifyPropertyChanged ("StorageDescription");
			}
			if (this.mBusy != details.Busy)
			{
				this.mBusy = details.Busy;
				NotifyPropertyChanged ("Busy");
				NotifyPropertyChanged ("ManualCommandsEnabled");
				NotifyPropertyChanged ("IsWiFiTestModeEnabled");
				// Busy is part of both queue flags, so they are refreshed too.
				NotifyPropertyChanged ("IsFirmwareQueued");
				NotifyPropertyChanged ("IsConfigQueued");
			}
			if (this.mLoggingExpiresAt != details.LoggingExpiresAt)
			{
				this.mLoggingExpiresAt = details.LoggingExpiresAt;
				NotifyPropertyChanged ("LoggingTimeLabel");
			}
			if (this.mLoggingEnabled != details.LoggingEnabled)
			{
				this.mLoggingEnabled = details.LoggingEnabled;
				NotifyPropertyChanged ("IsLogging");
			}
			if (this.mTotalFiles != details.TotalFileCount)
			{
				this.mTotalFiles = details.TotalFileCount;
				NotifyPropertyChanged ("TotalFiles");
			}
			if (this.mNewFiles != details.NewFileCount)
			{
				this.mNewFiles = details.NewFileCount;
				NotifyPropertyChanged ("NewFiles");
			}
			if (this.mLastConnected != details.LastConnected)
			{
				this.mLastConnected = details.LastConnected;
				NotifyPropertyChanged ("LastConnectedLabel");
				NotifyPropertyChanged ("NeverConnected");
				NotifyPropertyChanged ("ConnectedOnce");
			}
			if (this.mQueuedConfigFilename != details.QueuedConfig)
			{
				this.mQueuedConfigFilename = details.QueuedConfig;
				NotifyPropertyChanged ("QueuedConfigLabel");
				NotifyPropertyChanged ("CanQueueConfig");
				NotifyPropertyChanged ("IsConfigQueued");
			}
			if (mQueuedFirmwareFilename != details.QueuedFirmware)
			{
				mQueuedFirmwareFilename = details.QueuedFirmware;
				NotifyPropertyChanged ("QueuedFirmwareLabel");
				NotifyPropertyChanged ("CanQueueFirmware");
				NotifyPropertyChanged ("IsFirmwareQueued");
			}
		}

		public CalibrationWizardVM CalibrationWizardVM
		{
			get { return mCalibrationWizardVM; }
		}

		public String Serial
		{
			get { return this.mSerial; }
		}

		public String Tail
		{
			get { return this.mTail; }
		}

		public String Make
		{
			get { return this.mMake; }
		}

		public String Model
		{
			get { return this.mModel; }
		}

		public String IconSVGPath
		{
			get { return this.mIconSVGPath; }
		}

		public Boolean HasIcon
		{
			// Only null counts as having no icon; an empty path still counts as an icon.
			get { return this.mIconSVGPath != null; }
		}

		public String StateLabel
		{
			// With no state label, the model is shown instead. StateVisible is true only when both
			// values are present.
			get { return String.IsNullOrEmpty(mStateLabel) ? this.mModel : mStateLabel; }
		}

		public Boolean StateVisible
		{
			get { return !String.IsNullOrEmpty(mStateLabel) && !String.IsNullOrEmpty(this.mModel); }
		}

		public Boolean WiFi
		{
			get { return mMethod == ObdeNoConnectionMethod.WiFi; }
		}

		public Boolean USB
		{
			get { return mMethod == ObdeNoConnectionMethod.USB; }
		}

		public String ProgressLabel
		{
			get { return mProgressLabel; }
		}

		public Int32 ProgressValue
		{
			get { return this.mProgress; }
		}

		public Boolean ProgressVisible
		{
			get { return mProgress != 0; }
		}

		public Boolean Busy
		{
			get { return this.mBusy; }
		}

		public Boolean IsConnected
		{
			get { return mMethod != ObdeNoConnectionMethod.NotConnected; }
		}

		public Boolean IsDisconnected
		{
			get { return mMethod == ObdeNoConnectionMethod.NotConnected; }
		}

		public Boolean NeverConnected
		{
			// A connected device never counts as NeverConnected, even when no last-connected time
			// is stored.
			get { return IsDisconnected && mLastConnected == DateTime.MinValue; }
		}

		public Boolean ConnectedOnce
		{
			get { return !NeverConnected; }
		}

		public String HW
		{
			get { return mHW; }
		}

		public String FW
		{
			get { return mFW; }
		}

		public String ConfigIdentifier
		{
			get { return mConfigIdentifier; }
		}

		public String LastConnectedLabel
		{
			get
			{
				if (IsDisconnected)
				{
					if (mLastConnected != DateTime.MinValue)
						return "Last Connection: " + mLastConnected.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss");
					else
						return "Never connected to this ObdeNo.";
				}
				else
					return "ObdeNo connected.";
			}
		}

		public String DisplayName
		{
			get { return String.IsNullOrEmpty (mTail) ? "SN: " + this.mSerial : mTail; }
		}

		public Boolean IsAuto
		{
			get { return mAutoEnabled; }
			// The local value changes at once, without waiting for the device; a later details
			// update with a different value overwrites it.
			set
			{
				ControlInterface.Instance.SetAutoMode (Serial, value);
				mAutoEnabled = value;
				NotifyPropertyChanged ("IsAuto");
				NotifyPropertyChanged ("IsManual");
				NotifyPropertyChanged ("ManualCommandsEnabled");
				NotifyPropertyChanged ("IsWiFiTestModeEnabled");
				NotifyPropertyChanged ("CanQueueConfig");
				NotifyPropertyChanged ("CanQueueFirmware");
			}
		}

		public Boolean IsManual
		{
			get { return !mAutoEnabled; }
		}

		public Boolean IsNew
		{
			get { return String.IsNullOrEmpty (mTail); }
		}

		public Boolean IsKnown
		{
			get { return !IsNew; }
		}

		public Boolean ManualCommandsEnabled
		{
			get { return IsManual && !mBusy && mMethod != ObdeNoConnectionMethod.NotConnected; }
		}

		public Int32 StoragePercent
		{
			get
			{
				// This guards against a zero total. For example, 2048 kB used of 8192 kB gives
				// (100 / 8192) * 2048 = 25.
				if (mTotalKB == 0)
					return 0;
				else
					return (Int32)((100.0 / mTotalKB) * mUsedKB);
			}
		}

		public String StorageDescription
		{
			// Kilobyte counts are multiplied by 1024 because BytesLabel expects bytes.
			get { return "Used " + BytesLabel (mUsedKB * 1024) + " of " + BytesLabel (mTotalKB * 1024) + " (" + StoragePercent + "%)"; }
		}

		/// <summary>
		/// Values below 1 GiB are shown in MB and larger ones in GB, with up to two decimals. For
		/// example, 3,145,728 gives "3 MB" and 1,610,612,736 gives "1.5 GB".
		/// </summary>
		private String BytesLabel (Int64 bytes)
		{
			Double factor = 1024.0;
			String prefix = "kB";
			if (bytes < 1024 * 1024 * 1024)
			{
				factor = 1048576.0;
				prefix = "MB";
			}
			else
			{
				factor = 1073741824.0;
				prefix = "GB";
			}
			return (bytes / factor).ToString ("0.##") + " " + prefix;
		}

		public Int32 TotalFiles
		{
			get { return mTotalFiles; }
		}

		public Int32 NewFiles
		{
			get { return mNewFiles; }
		}

		public String QueuedConfigLabel
		{
			get { return "Queued: " + mQueuedConfigFilename; }
		}

		public Boolean IsConfigQueued
		{
			// While the device is busy, a queued file is not reported as queued.
			get { return mQueuedConfigFilename != null && !mBusy; }
		}

		public Boolean CanQueueConfig
		{
			// Queuing is offered only while the device is disconnected, in auto mode, and with
			// nothing already queued.
			get { return IsDisconnected && !IsConfigQueued && mAutoEnabled; }
		}

		public String QueuedFirmwareLabel
		{
			get { return "Queued: " + mQueuedFirmwareFilename; }
		}

		public Boolean IsFirmwareQueued
		{
			get { return mQueuedFirmwareFilename != null && !mBusy; }
		}

		public Boolean CanQueueFirmware
		{
			get { return IsDisconnected && !IsFirmwareQueued && mAutoEnabled; }
		}

		internal void UploadFile (String filename, Byte[] bytes)
		{
			ControlInterface.Instance.UploadFile (mSerial, filename, bytes);
		}

		internal void DeleteAllLogs ()
		{
			ControlInterface.Instance.DeleteAllLogs (mSerial);
		}

		internal void DownloadAllLogs ()
		{
			ControlInterface.Instance.DownloadAllLogs (mSerial);
		}

		internal void DownloadTraceLogs (String path)
		{
			ControlInterface.Instance.DownloadTraceLogs (mSerial, path);
		}

		public Boolean IsLogging
		{
			get { return mLoggingEnabled; }
			// The setter only sends the request; IsLogging changes when later details report
			// LoggingEnabled.
			set { ControlInterface.Instance.SetMaintenanceMode (mSerial, value); }
		}

		public String LoggingTimeLabel
		{
			get
			{
				if (mLoggingEnabled && mLoggingExpiresAt > DateTime.UtcNow)
				{
					// For example, an expiry 90 s from now gives "(00:01:30 remaining)".
					TimeSpan remaining = mLoggingExpiresAt - DateTime.UtcNow;
					return "(" + remaining.ToString ("hh\\:mm\\:ss") + " remaining)";
				}
				else
					return "";
			}
		}

		public Int32 CompareTo (object obj)
		{
			ObdeNoVM vm = obj as ObdeNoVM;
			// Objects that are not this view model are compared by their ToString text.
			if (vm == null)
				return this.ToString ().CompareTo (obj.ToString ());
			Boolean conn = WiFi || USB;
			Boolean oConn = vm.WiFi || vm.USB;
			// When exactly one of the two is connected, that one sorts first; for example, a USB
			// device comes before a disconnected one.
			if (conn ^ oConn)
			{
				if (!oConn)
					return -1;
				else
					return 1;
			}
			// The tail is used when set and the serial otherwise, matching DisplayName, and
			// compared with String.CompareTo.
			String ourCompare = String.IsNullOrEmpty (mTail) ? mSerial : mTail;
			String theirCompare = String.IsNullOrEmpty (vm.mTail) ? vm.mSerial : vm.mTail;
			return ourCompare.CompareTo (theirCompare);
		}

		internal void Disconnect ()
		{
			ControlInterface.Instance.DisconnectObdeNo (mSerial);
		}

		public Boolean ReadoutEnabled
		{
			get { return mReadoutEnabled; }
		}

		public String Readout
		{
			get { return mReadout; }
		}

		internal void GetReadout ()
		{
			ControlInterface.Instance.GetReadout (mSerial);
			// The placeholder text and the disabled button stay until
			// Instance_ObdeNoReadoutReceived stores the reply.
			mReadout = "Reading values from ObdeNo, this may take up to 5 seconds...";
			mReadoutEnabled = false;
			NotifyPropertyChanged ("Readout");
			NotifyPropertyChanged ("ReadoutEnabled");
		}

		internal void Cancel ()
		{
			ControlInterface.Instance.Cancel (Serial);
		}

		internal void QueueFirmwareOrConfig (String filename, Byte[] bytes)
		{
			ControlInterface.Instance.QueueFirmwareOrConfig (Serial, filename, bytes);
		}

		internal void DequeueFirmwareOrConfig (ObdeNoFile.FileType fileType)
		{
			// The queued filename matching the file type is sent, so the device knows which queued
			// file to remove.
			ControlInterface.Instance.DequeueFirmwareOrConfig (Serial, fileType == ObdeNoFile.FileType.Config ? mQueuedConfigFilename : mQueuedFirmwareFilename);
		}
	}
}
