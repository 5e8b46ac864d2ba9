/*
 * Runs one device connection through a single background worker that takes queued uploads and
 * commands and carries each out as conversations on the current connection. After each step it
 * publishes a copy of the shared device state. SetConnection clears both queues, queues the
 * start-up commands (and, in auto mode over WiFi, the auto sequence) and starts the worker. Run
 * handles one action per pass, always trying the upload queue before the command queue, and adds a
 * KeepAlive every five seconds. RunCommand and RunUpload update mDetails as they go. A failed
 * command or upload, or a TimeoutException reaching the loop, ends in CloseConnection, which tears
 * down the worker and stream on a thread-pool thread.
 */
namespace Calvarex.ObdeNo.DaldaTix
{
	using Calvarex.Common.REST;
	using Calvarex.Common.DeviceAPI;
	using Calvarex.Common.LFA;
	using Calvarex.Common.ObdeNo;
	using Calvarex.Common.Utilities;
	using ObdeNoConstants = Calvarex.Common.DeviceAPI.DeviceConstants;
	using ObdeNoConnectionMethod = Calvarex.Common.DeviceAPI.DeviceConstants.ConnectionMethod;
	using Calvarex.ObdeNo.DaldaTix.MetaCache;
	using Calvarex.ObdeNo.Common;
	using Newtonsoft.Json;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading;

	public class ObdeNoConnectionManager
	{
		/// <summary>
		/// The order of this list is the priority order: Run scans it from the start and serves
		/// only the first queue that has work on each pass.
		/// </summary>
		private List<IActionQueue> mActionQueues = new List<IActionQueue>();

		/// <summary>
		/// Written by the worker thread, the pool thread in CloseConnection and public callers
		/// alike; outside code only ever receives copies made by GetDetails.
		/// </summary>
		private ObdeNoDetails mDetails = new ObdeNoDetails();
		private ObdeNoConnection mConnection;
		private Thread mThread;

		private MetaDataStore mMeta;
		private LogFileUploader mLogFileUploader;
		private const string CONNECTED_LABEL = "Connected, Idle.";

		/// <summary>
		/// Set and cleared on the worker thread around busy-marking actions, and read by GetDetails
		/// on whatever thread asks, hence volatile.
		/// </summary>
		private volatile bool mBusy = false;

		private string mTracePath;

		private ActionQueue<ObdeNoCommand> mCommandQueue;
		private ActionQueue<ObdeNoFile> mUploadQueue;

		public class ObdeNoDetailsEventArgs
		{
			public ObdeNoDetails Details;
			public ObdeNoDetailsEventArgs(ObdeNoDetails details)
			{
				Details = details;
			}
		}

		public delegate void ObdeNoDetailsChangedEventHandler(object sender, ObdeNoDetailsEventArgs eventArgs);
		public event ObdeNoDetailsChangedEventHandler DetailsChanged;

		public delegate void ObdeNoReadoutEventHandler(object sender, string readout);
		public event ObdeNoReadoutEventHandler ObdeNoReadout;

		public enum ObdeNoCommand
		{
			DownloadAllLogs = 0,
			DownloadTraceLogs,
			RemoveConfirmedLogs,
			EnableMaintenanceMode,
			DisableMaintenanceMode,
			QueryMaintenanceMode,
			GetDiskUsage,
			GetReadout,
			KeepAlive,
			RestartObdeNo,
			PowerDown,
			RemoveAllLogs
		}

		public ObdeNoConnectionManager(string serial, MetaDataStore meta, LogFileUploader logFileUploader)
		{
			// The second delegate decides for each command whether running it sets mBusy;
			// KeepAlive returns false, so the periodic keep-alive never shows the unit as busy.
			mCommandQueue = new ActionQueue<ObdeNoCommand>(RunCommand, CommandBusyCallback);
			mUploadQueue = new ActionQueue<ObdeNoFile>(RunUpload);

			// Registered before the command queue so that a pending upload always runs ahead of
			// any pending command.
			AddQueue(mUploadQueue);
			AddQueue(mCommandQueue);

			mDetails.Serial = serial;
			mMeta = meta;
			mLogFileUploader = logFileUploader;
			// The store raises this whenever vehicle metadata changes, and the handler reloads
			// this serial's fields into mDetails.
			mMeta.VehicleMetaUpdated += mMeta_VehicleMetaUpdated;
			UpdateDetailsFromMeta();
		}


		private bool CommandBusyCallback(ObdeNoCommand command)
		{
			return !command.Equals(ObdeNoCommand.KeepAlive);
		}

		private void mMeta_VehicleMetaUpdated(object sender, EventArgs e)
		{
			UpdateDetailsFromMeta();
		}

		/// <summary>
		/// Copies the stored fields for this serial into mDetails but raises no event itself, so
		/// callers that need listeners told call OnDetailsChanged afterwards.
		/// </summary>
		private void UpdateDetailsFromMeta()
		{
			VehicleMetaData meta = mMeta.GetVehicleMetaForSerial(mDetails.Serial);
			mDetails.Tail = meta.Tail;
			mDetails.AutoModeEnabled = meta.AutoMode;
			mDetails.Firmware = meta.Firmware;
			mDetails.Hardware = meta.Hardware;
			mDetails.LastConnected = meta.LastConnected;
			mDetails.ConfigIdentifier = meta.ConfigIdentifierString;
			mDetails.TotalFileCount = meta.TotalFileCount;
			mDetails.NewFileCount = meta.NewFileCount;
			mDetails.TotalKB = meta.TotalKB;
			mDetails.UsedKB = meta.UsedKB;
			mDetails.QueuedConfig = meta.QueuedConfigFile;
			mDetails.QueuedFirmware = meta.QueuedFirmwareFile;
			mDetails.Make = meta.Make;
			mDetails.Model = meta.Model;
			mDetails.IconSVGPath = meta.IconSVGPath;
		}

		protected MetaDataStore Meta
		{
			get { return mMeta; }
		}

		public ObdeNoConnection Connection
		{
			get{ return mConnection; }
		}

		/// <summary>
		/// Adopts a newly opened connection by copying its identity into mDetails, stamping
		/// LastConnected with the current UTC time, persisting the state and queueing a disk-usage
		/// read and a maintenance-mode query.
		/// </summary>
		public virtual void SetConnection(ObdeNoConnection connection)
		{			
			mConnection = connection;
			mDetails.Serial = connection.Serial;
			mDetails.Firmware = connection.Firmware;
			mDetails.Hardware = connection.Hardware;
			mDetails.ConfigIdentifier = connection.ConfigIdentifierString;
			mDetails.LastConnected = DateTime.UtcNow;
			mDetails.StateLabel = CONNECTED_LABEL;
			// Clearing both queues keeps work queued for an earlier connection from running
			// against this one.
			mCommandQueue.Clear();
			mUploadQueue.Clear();

			// When the connection reports it is no longer open, the handler shuts the worker down
			// and clears the progress and state labels.
			mConnection.IsOpenChanged += mConnection_IsOpenChanged;
			OnDetailsChanged();
			mMeta.SetConnectedInfo(Serial, mDetails);

			// These two are queued ahead of any auto commands, so the panel's counts and logging
			// state are refreshed before long-running work starts.
			QueueCommand(ObdeNoCommand.GetDiskUsage);
			QueueCommand(ObdeNoCommand.QueryMaintenanceMode);

			if ( mMeta.AutoModeEnabled(mConnection.Serial) &&
				connection.Method == ObdeNoConnectionMethod.WiFi)
			{
				QueueAutoCommands();
			}

			// A new worker is started unless this call comes from the running worker itself.
			if (Thread.CurrentThread != mThread)
			{
				mThread = new Thread(new ParameterizedThreadStart(Run));
				// A background thread does not keep the process alive on exit.
				mThread.IsBackground = true;
				mThread.Start();
			}
			Logger.Info("ObdeNo Connection Opened {0}, {1}", mDetails.Serial, mConnection.Method.ToString());
		}

		/// <summary>
		/// Turns queued files into work. Each queued firmware or config file becomes an upload
		/// whose bytes are read from the store, and if either exists a restart follows and no log
		/// commands are queued. Otherwise the sequence is: remove confirmed logs, download all
		/// logs, remove confirmed logs again, then power down when the protocol version is at least
		/// 0x0106. Example: with only a config file queued, the result is one Config upload plus
		/// RestartObdeNo.
		/// </summary>
		private void QueueAutoCommands()
		{
			if(mDetails.QueuedFirmware != null)
			{
				ObdeNoFile file = new ObdeNoFile ( mDetails.QueuedFirmware, 
					mMeta.ReadQueuedFirmwareOrConfig (mConnection.Serial, 
						mDetails.QueuedFirmware), 
						ObdeNoFile.FileType.Firmware);

				QueueFileUpload (file);
			}

			if(mDetails.QueuedConfig != null)
			{
				ObdeNoFile file = new ObdeNoFile ( mDetails.QueuedConfig, 
					mMeta.ReadQueuedFirmwareOrConfig (mConnection.Serial, 
						mDetails.QueuedConfig), 
					ObdeNoFile.FileType.Config);

				QueueFileUpload (file);
			}

			if (mDetails.QueuedConfig != null || mDetails.QueuedFirmware != null)
			{
				QueueCommand (ObdeNoCommand.RestartObdeNo);
			} else {
				QueueCommand(ObdeNoCommand.RemoveConfirmedLogs);
				QueueCommand(ObdeNoCommand.DownloadAllLogs);
				// This second pass picks up whatever the store lists as confirmed after the
				// download, beyond what the first pass removed.
				QueueCommand(ObdeNoCommand.RemoveConfirmedLogs);

				if ( mConnection.ProtocolVersion >= 0x0106 )
				{
					QueueCommand(ObdeNoCommand.PowerDown);
				}
			}
		}

		/// <summary>
		/// Runs on whichever thread the connection raises the event from; the labels and progress
		/// are cleared whether the connection closed or reopened.
		/// </summary>
		void mConnection_IsOpenChanged(object sender, EventArgs e)
		{
			if(mConnection != null && ! mConnection.IsOpen)
			{
				CloseConnection();
			}
			mDetails.Progress = 0;
			mDetails.ProgressLabel = String.Empty;
			mDetails.StateLabel = "";
			OnDetailsChanged();
		}

		/// <summary>
		/// Teardown runs on a pool thread so it can abort the worker even when called from the
		/// worker itself, as from the catch blocks in RunCommand and RunUpload. Only the command
		/// queue is cleared here; SetConnection clears both queues on the next connection.
		/// </summary>
		private void CloseConnection()
		{
			System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback((o) =>
				{
					if (mThread != null)
					{
						mThread.Abort();
						mThread = null;
					}

					if (mConnection != null)
					{
						mConnection.Stream.Dispose();
						mConnection = null;
					}

					mCommandQueue.Clear();

					mDetails.Progress = 0;
					mDetails.ProgressLabel = String.Empty;
					mDetails.StateLabel = "";
					Logger.Info("ObdeNo Connection Closed {0}", mDetails.Serial);
				}), null);
		}

		/// <summary>
		/// Worker loop that runs until mConnection is nulled or reports closed. Each pass performs
		/// at most one queued action and then yields, so a long run of uploads holds all commands
		/// back.
		/// </summary>
		private void Run(object obj)
		{

			DateTime lastKeepAlive = DateTime.UtcNow;
			ObdeNoConnection connection;
			// The field is copied into a local each pass so that a null set by CloseConnection
			// can't land between the check and the use within one pass.
			while ((connection = mConnection) != null && connection.IsOpen)
			{
				bool fatal = false;

				//Queue the RequestProtocolVersionConversation every 5 seconds to diagnose any lingering/unintentional flow control
				if(DateTime.UtcNow > lastKeepAlive.AddMilliseconds(5000))
				{
					// Example: with nothing queued the loop keeps spinning, and once more than
					// 5000 ms have passed it adds a KeepAlive and restarts the timer.
					mCommandQueue.Enqueue(ObdeNoCommand.KeepAlive);
					lastKeepAlive = DateTime.UtcNow;
				}
				try
				{
					foreach(IActionQueue q in mActionQueues)
					{
						if(q.ActionQueued)
						{
							if(q.MarkAsBusy)
							{
								mBusy = true;
							}

							// Resets a Cancel flag left over from an earlier action, so each
							// action starts uncancelled; Cancel() sets it again to stop the action
							// that is running.
							connection.Cancel = false;
							q.PerformNextAction();

							if(q.MarkAsBusy)
							{
								mBusy = false;
							}
							OnDetailsChanged();

							// Stopping after one action sends the next pass back to the first
							// queue, which keeps uploads ahead of commands.
							break;
						}

					}
				}

				catch (TimeoutException)
				{
					Logger.Warn("Timeout Exception has caused the connection to be closed.");
					fatal = true;
				}

				if(fatal)
				{
					CloseConnection();
					mDetails.StateLabel = "Timeout, Disconnected";
					OnDetailsChanged();
				}

				// Gives up the processor between passes, because the loop otherwise spins without
				// waiting.
				Thread.Yield();
			}
		}

		/// <summary>
		/// Sends a firmware file under its own name, or a config file always as config.txt, and
		/// then resets the unit. Only an upload that was not cancelled removes the file from the
		/// store's queue, so a cancelled file stays queued for the next auto run.
		/// </summary>
		private void RunUpload(ObdeNoFile upload)
		{
			mDetails.StateLabel = "Uploading " + (upload.Type == ObdeNoFile.FileType.Config ? " Config." : " Firmware.");
			OnDetailsChanged();

			try
			{
				UploadFileConversation conversation = new UploadFileConversation(upload.Type == ObdeNoFile.FileType.Config ? ObdeNoConstants.Directory.Config : ObdeNoConstants.Directory.Firmware, upload.Type == ObdeNoFile.FileType.Config ? "config.txt" : upload.Filename, upload.Bytes);
			
				conversation.ProgressChanged += ConversationProgressChanged;
				conversation.Run(mConnection);

				if (!mConnection.Cancel)
				{
					ResetConversation resetConv = new ResetConversation();
					resetConv.Run(mConnection);

					if (upload.Type == ObdeNoFile.FileType.Firmware && mDetails.QueuedFirmware != null)
					{
						DequeueFirmwareOrConfig(mDetails.QueuedFirmware);
					}

					if (upload.Type == ObdeNoFile.FileType.Config && mDetails.QueuedConfig != null)
					{
						DequeueFirmwareOrConfig(mDetails.QueuedConfig);
					}

					// Over USB the progress bar fills in 30 steps of one second, about 3.3% each,
					// while the unit reboots. If the unit answers afterwards, SetConnection runs
					// again from this worker thread, which keeps serving the queues.
					if (mConnection.Method == ObdeNoConnectionMethod.USB)
					{
						// Example: at step 15 the bar shows (100/30)*15 = 50 percent, and the last
						// step, 29, shows 96, so it never reaches 100 before "Done" resets it to
						// 0.
						int step = 0;
						int maxWaitSeconds = 30;

						// IsRebooting reports true while this wait lasts, and the finally block
						// clears it even if the wait is interrupted.
						mRebooting = true;

						while(step < maxWaitSeconds)
						{
							ConversationProgressChanged("Rebooting...", (int)(((double)100/maxWaitSeconds)*step));
							Thread.Sleep(1000);
							step++;
						}

						mRebooting = false;

						ConversationProgressChanged("Done", 0);
						if(mConnection.QueryTarget())
						{
							SetConnection(mConnection);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.ErrorEx("Error uploading file {0} for ObdeNo {1}.", ex, upload.Filename, this.Serial);
				CloseConnection();
			}
			finally
			{
				// Runs on success, cancel and failure alike, so the reboot flag, progress and
				// connected label never stay set after an upload.
				mRebooting = false;
				ConversationProgressChanged("Done", 0);
				mDetails.StateLabel = CONNECTED_LABEL;
				OnDetailsChanged();
			}
		}

		protected bool Busy
		{
			get	{ return mBusy; }
		}
		/// <summary>
		/// Carries out one command on the current connection. Any exception is logged and closes
		/// the connection. Except for KeepAlive, the finally block resets progress to "Done" and
		/// restores the connected label, so keep-alives leave the display as it was.
		/// </summary>
		private void RunCommand(ObdeNoCommand command)
		{
			OnDetailsChanged();
			try
			{
				switch (command)
				{
				case ObdeNoCommand.RemoveAllLogs:
					{
						// The all-downloaded flag is reset before deleting, and the disk-usage
						// refresh afterwards brings the file counts up to date.
						mMeta.SetAllDownloaded(this.Serial, false);
						mDetails.StateLabel = "Deleting All Logs";
						DirectoryListingConversation listConv = new DirectoryListingConversation(ObdeNoConstants.Directory.Log);
						listConv.Run(mConnection);

						// Every file in the listing is deleted, whether or not it was confirmed.
						DeleteLogFilesConversation deleteAll = new DeleteLogFilesConversation(listConv.Files.Select(@file => @file.filename).ToList());
						deleteAll.ProgressChanged += ConversationProgressChanged;
						deleteAll.Run(mConnection);

						Logger.Info(string.Format("Deleted {0} files from the ObdeNo.", deleteAll.DeletedFiles.Count));

						//Refresh the file count.
						RunDiskUsageCommand();

						break;
					}
				case ObdeNoCommand.DownloadAllLogs:
					{
						// The flag stays false if the download throws; it is only set to the
						// conversation's result once Run returns.
						mMeta.SetAllDownloaded(this.Serial, false);
						mDetails.StateLabel = "Downloading Logs";
						List<string> ignoredFilenames = new List<string>();

						//Log as this may be the reason certain files don't appear.
						ignoredFilenames.AddRange(mMeta.GetIgnoredLogFiles(mConnection.Serial));
						Logger.Info("Ignored files: " + string.Join(", ", ignoredFilenames));

						//Ignore queued files.
						//We shouldn't need to check the list here, as we aren't depending upon the ObdeNo to pass us the list anymore.
						ignoredFilenames.AddRange( mMeta.GetQueuedFiles(mConnection.Serial, ObdeNoConstants.Directory.Log, null));
						// Files skipped are those that failed to read before, plus those already
						// queued in the store for the log directory.
						DownloadAllFilesConversation logsConversation = new DownloadAllFilesConversation(ignoredFilenames, mMeta, ObdeNoConstants.Directory.Log);
						logsConversation.DeleteAfterDownload = DeleteFilesAfterDownload;
						logsConversation.ProgressChanged += ConversationProgressChanged;
						logsConversation.FileDownloaded += HandleFileDownloaded;
						logsConversation.Run(mConnection);

						mMeta.SetAllDownloaded(this.Serial, logsConversation.AllDownloaded);
						// Files that failed to read this time join the ignore list, so later
						// downloads skip them.
						mMeta.IgnoreLogFiles(Serial, logsConversation.FilesWithReadErrors);

						break;
					}
				case ObdeNoCommand.DownloadTraceLogs:
					{
						mDetails.StateLabel = "Downloading Trace Logs";
						List<string> ignoredFilenames = new List<string>();

						//Log as this may be the reason certain files don't appear.
						ignoredFilenames.AddRange(mMeta.GetIgnoredTraceFiles(mConnection.Serial));
						Logger.Info("Ignored trace files: " + string.Join(", ", ignoredFilenames));

						//Ignore queued files.
						//We shouldn't need to check the list here, as we aren't depending upon the ObdeNo to pass us the list anymore.

						ignoredFilenames.AddRange(mMeta.GetQueuedFiles(mConnection.Serial, ObdeNoConstants.Directory.Trace, mTracePath));
						DownloadAllFilesConversation logsConversation = new DownloadAllFilesConversation(ignoredFilenames, mMeta, ObdeNoConstants.Directory.Trace);

						//Never delete from trace.
						logsConversation.DeleteAfterDownload = false;
						logsConversation.ProgressChanged += ConversationProgressChanged;
						logsConversation.FileDownloaded += HandleTraceFileDownloaded;
						logsConversation.Run(mConnection);

						mMeta.IgnoreTraceFiles(Serial, logsConversation.FilesWithReadErrors);

						break;
					}
				case ObdeNoCommand.RemoveConfirmedLogs:
					{
						DeleteLogFilesConversation deleteConversation = new DeleteLogFilesConversation(mMeta.GetConfirmedLogFiles(mConnection.Serial));
						deleteConversation.ProgressChanged += ConversationProgressChanged;
						deleteConversation.Run(mConnection);
						mMeta.SetFilesDeletedFromObdeNo(mConnection.Serial, deleteConversation.DeletedFiles);
						// Files already missing from the device are recorded as deleted too, so
						// they are not asked for again.
						mMeta.SetFilesDeletedFromObdeNo(mConnection.Serial, deleteConversation.FilesNotPresent);

						RunDiskUsageCommand();
						break;
					}
				case ObdeNoCommand.GetDiskUsage:
					{
						RunDiskUsageCommand();
						break;
					}
				case ObdeNoCommand.QueryMaintenanceMode:
					{
						OperationalModeConversation conversation = new OperationalModeConversation(ObdeNoConstants.OperationalMode.Logging, ObdeNoConstants.OperationalModeAction.Query, 3600);
						conversation.Run(mConnection);

						// Example: a reply with DurationSecs 600 sets the expiry ten minutes from
						// now; LoggingEnabled is true only when the reported mode is Maintenance.
						mDetails.LoggingExpiresAt = DateTime.UtcNow.AddSeconds(conversation.DurationSecs);
						mDetails.LoggingEnabled = conversation.LoggingMode == ObdeNoConstants.LoggingMode.Maintenance;
						break;
					}
				case ObdeNoCommand.EnableMaintenanceMode:
					{
						OperationalModeConversation conversation = new OperationalModeConversation(ObdeNoConstants.OperationalMode.Logging, ObdeNoConstants.OperationalModeAction.Start, 3600);
						conversation.Run(mConnection);

						mDetails.LoggingExpiresAt = DateTime.UtcNow.AddSeconds(conversation.DurationSecs);
						mDetails.LoggingEnabled = conversation.LoggingMode == ObdeNoConstants.LoggingMode.Maintenance;
						break;
					}
				case ObdeNoCommand.DisableMaintenanceMode:
					{
						OperationalModeConversation conversation = new OperationalModeConversation(ObdeNoConstants.OperationalMode.Logging, ObdeNoConstants.OperationalModeAction.Stop, 3600);
						conversation.Run(mConnection);

						mDetails.LoggingExpiresAt = DateTime.UtcNow.AddSeconds(conversation.DurationSecs);
						// After a stop, LoggingEnabled is cleared only when the device reports
						// zero seconds left; otherwise the earlier value stays.
						if(conversation.DurationSecs == 0)
						{
							mDetails.LoggingEnabled = false;
						}
						break;
					}
				case ObdeNoCommand.GetReadout:
					{
						mDetails.StateLabel = "Querying ObdeNo for Readout.";
						OnDetailsChanged();
						GetReadoutConversation conversation = new GetReadoutConversation();

						conversation.Run(mConnection);

						// A null file means the device sent nothing, so listeners get a fixed
						// message; otherwise the file is parsed and the last-entry report text is
						// sent.
						if (conversation.File == null) {
							if (ObdeNoReadout != null) {
								ObdeNoReadout.Invoke (this, "No data received during readout.  The readout function requires firmware 23 or newer and the ObdeNo should be in Maintenance Mode.");
							}
						}
						else {
							ObdeNoParser parser = new ObdeNoParser ();
							LastEntryReport report = new LastEntryReport (Serial, parser.ParseFile (conversation.File.Bytes, @"None"));
							if (ObdeNoReadout != null) {
								ObdeNoReadout.Invoke (this, report.Report ());
							}
						}
						break;
					}

				case ObdeNoCommand.KeepAlive:
					{
						RequestProtocolVersionConversation conversation = new RequestProtocolVersionConversation();
						conversation.Run(mConnection); //No error checking as we don't really care about this.
						break;
					}

				case ObdeNoCommand.RestartObdeNo:
					{
						ResetConversation resetConv = new ResetConversation();
						resetConv.Run(mConnection);
						break;
					}
				case ObdeNoCommand.PowerDown:
					{
						PowerDownConversation conversation = new PowerDownConversation();
						conversation.Run(mConnection); //No error checking as we don't really care about this.
						break;
					}

				default:
					break;
				}
			}
			catch (Exception ex)
			{
				Logger.ErrorEx("Error executing command {0} for ObdeNo {1}.", ex, command.ToString(), this.Serial);
				CloseConnection();
			}
			finally
			{
				if (!command.Equals(ObdeNoCommand.KeepAlive))
				{
					ConversationProgressChanged("Done", 0);
					// The connected label is restored only while a connection object is still set
					// and its method is not NotConnected.
					if(mConnection != null && mConnection.Method != ObdeNoConnectionMethod.NotConnected)
						mDetails.StateLabel = CONNECTED_LABEL;
				}
			}
		}

		/// <summary>
		/// Every progress step raises DetailsChanged, so each one makes a fresh JSON copy of the
		/// details.
		/// </summary>
		private void ConversationProgressChanged(string label, int percent)
		{
			mDetails.ProgressLabel = label;
			mDetails.Progress = percent;
			OnDetailsChanged();
		}

		public event DownloadFileConversation.FileDownloadedHandler FileDownloaded;
		public event DownloadFileConversation.FileDownloadedHandler TraceDownloaded;

		public void SetTracePath(string path)
		{
			mTracePath = path;
		}

		private void HandleFileDownloaded(object sender, DeviceFile file)
		{
			// Each downloaded log goes to the uploader before subscribers hear of it; trace files
			// below go only to subscribers.
			mLogFileUploader.AddLogFile(file);
			if (FileDownloaded != null)
			{
				FileDownloaded(this, file);
			}
		}

		private void HandleTraceFileDownloaded(object sender, DeviceFile file)
		{
			if (TraceDownloaded != null)
			{
				TraceDownloaded(this, file);
			}
		}

		/// <summary>
		/// Refreshes storage and file counts. Sizes are taken only from an OK reply, and counts
		/// only from a complete listing, so a partial reply keeps the earlier values. The new-file
		/// count is the listed files minus those the store lists as confirmed or queued. Example:
		/// 10 listed, 3 confirmed and 2 queued, all different, give NewFileCount 5. The result is
		/// persisted and published either way.
		/// </summary>
		private void RunDiskUsageCommand()
		{
			//Ask the ObdeNo for the disk usage.
			DiskUsageConversation usageConv = new DiskUsageConversation();
			usageConv.Run(mConnection);
			if (usageConv.ResponseOK)
			{
				mDetails.UsedKB = usageConv.UsedKB;
				mDetails.TotalKB = usageConv.TotalKB;
			}

			//Ask for the log file list so we can get an accurate file count.
			DirectoryListingConversation listConv = new DirectoryListingConversation(ObdeNoConstants.Directory.Log);
			listConv.Run(mConnection);

			if (listConv.CompleteListing)
			{
				mDetails.TotalFileCount = listConv.Files.Count;
				//Get the list of new (not previously downloaded) files.
				List<string> newFileNames = new List<string>();
				foreach(DirectoryListing file in listConv.Files)
				{
					newFileNames.Add(file.filename);
				}

				List<string> confirmedFiles = mMeta.GetConfirmedLogFiles(Serial);
				List<string> queuedFiles = mMeta.GetQueuedFiles(Serial, ObdeNoConstants.Directory.Log, null);

				newFileNames.RemoveAll(s => confirmedFiles.Contains(s));
				newFileNames.RemoveAll(s => queuedFiles.Contains(s));
				mDetails.NewFileCount = newFileNames.Count;
			}

			mMeta.SetConnectedInfo(Serial, mDetails);
			OnDetailsChanged();
		}

		public void QueueFileUpload(ObdeNoFile upload)
		{
			mUploadQueue.Enqueue(upload);
		}

		public void QueueCommand(ObdeNoCommand command)
		{
			mCommandQueue.Enqueue(command);
		}

		protected void AddQueue(IActionQueue queue)
		{
			mActionQueues.Add(queue);
		}

		public string Serial
		{
			get { return mDetails.Serial; }
		}

		/// <summary>
		/// Sets Method and Busy from live state, with deletion taking precedence over connection
		/// state, and then returns a deep copy made by a JSON round trip, so callers cannot change
		/// mDetails. Returns null if the serializer throws JsonSerializationException.
		/// </summary>
		public ObdeNoDetails GetDetails()
		{
			if (mDeleted)
			{
				mDetails.Method = ObdeNoConnectionMethod.Deleted;
			}
			else
			{
				mDetails.Method = mConnection == null || !mConnection.IsOpen ? ObdeNoConnectionMethod.NotConnected : mConnection.Method;
			}

			mDetails.Busy = mBusy;

			ObdeNoDetails copy = null;
			string json = String.Empty;
			try
			{
				json = JsonConvert.SerializeObject(mDetails);
				copy = JsonConvert.DeserializeObject<ObdeNoDetails>(json);
			}
			catch (JsonSerializationException jse)
			{
				Logger.ErrorEx("Error performing a deep copy of the ObdeNo details: {0}", jse, json);
			}
			return copy;
		}

		/// <summary>
		/// Raised on the caller's thread, which is often the worker, so handlers run before the
		/// worker's next action.
		/// </summary>
		private void OnDetailsChanged()
		{
			if (DetailsChanged != null)
			{
				DetailsChanged(this, new ObdeNoDetailsEventArgs(GetDetails()));
			}
		}

		/// <summary>
		/// Switching auto mode off while it was on dequeues any pending firmware and config, so
		/// nothing uploads on the next WiFi connection; switching it on queues nothing until
		/// SetConnection runs.
		/// </summary>
		public void SetAutoMode(bool autoMode)
		{
			if(!autoMode && mDetails.AutoModeEnabled )
			{
				if(mDetails.QueuedConfig != null)
				{
					DequeueFirmwareOrConfig(mDetails.QueuedConfig);
				}
				if(mDetails.QueuedFirmware != null)
				{
					DequeueFirmwareOrConfig(mDetails.QueuedFirmware);
				}
			}
			mDetails.AutoModeEnabled = autoMode;
			mMeta.SetAutoMode(Serial, autoMode);

			OnDetailsChanged();
		}

		public void Disconnect()
		{
			CloseConnection();
		}

		private bool mDeleted = false;
		/// <summary>
		/// From now on GetDetails reports the Deleted method whatever the connection state is.
		/// </summary>
		public void SetDeleted()
		{
			mDeleted = true;
			CloseConnection();
			OnDetailsChanged();
		}

		/// <summary>
		/// Drops pending commands and tells the running conversation to stop through the
		/// connection's Cancel flag; queued uploads stay.
		/// </summary>
		public virtual void Cancel()
		{
			mCommandQueue.Clear();
			mConnection.Cancel = true;
		}

		private bool mRebooting = false;
		public bool IsRebooting
		{
			get
			{
				return mRebooting;
			}
		}

		public bool DeleteFilesAfterDownload { get; set; }

		public bool isConnected {
			get { return (mConnection != null && mConnection.IsOpen); }
		}

		public void QueueFirmwareOrConfig ( string serial, string filename, byte[] bytes)
		{
			// The serial passed in goes to the store as given, and mDetails is then reloaded for
			// this manager's own serial.
			mMeta.QueueFirmwareOrConfig(serial, filename, bytes);
			UpdateDetailsFromMeta();
			OnDetailsChanged();
		}

		public void DequeueFirmwareOrConfig ( string filename )
		{
			mMeta.DequeueFirmwareOrConfig(this.Serial, filename);
			UpdateDetailsFromMeta();
			OnDetailsChanged();
		}
	}
}
