/*
 * Serves a control application over a WCF duplex channel, with one instance per client session.
 * The constructor captures the session's callback channel and registers the instance with
 * Dispatcher.Instance. Each operation then forwards to the static BaseStationService, which all
 * sessions share and which must be assigned before any client call. Results reach the client
 * through Callback, or through whatever the shared service sends on its own. Most operations wrap
 * their work in try/catch: they log the exception message and pass the full exception text to
 * Dispatcher.Instance.SendMessage as ERROR, so the exception is not thrown back to the WCF caller.
 */
using System;
using System.ServiceModel;
using System.IO;
using System.Reflection;
using ObdeNo.IMUCalibration;
using Calvarex.ObdeNo.Win.ServiceController;
using Calvarex.ObdeNo.Win.Settings;
using Calvarex.ObdeNo.Common;

namespace Calvarex.ObdeNo.WinService.Controller
{
    /// <summary>
    /// Lowest level class for managing IPC from the control application
    /// Has a one to one relationship with control connections.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public partial class ManagerConnection : IControllerDuplex
    {
        /// <summary>
        /// Static, so one service object is shared by every session. It is null until set through
        /// BaseStationService. An operation called before then hits a NullReferenceException inside
        /// its try block, which is logged and reported like any other failure.
        /// </summary>
        private static BaseStationService baseStationService_;
        /// <summary>
        /// Set once in the constructor and never reassigned, so everything sent through Callback
        /// goes to the client whose session created this instance.
        /// </summary>
        private IControllerDuplexCallback callback_;

        public static BaseStationService BaseStationService
        {
            get { return baseStationService_; }
            set { baseStationService_ = value; }
        }

        /// <summary>
        /// With PerSession, WCF creates the instance when the session's first call arrives, so
        /// OperationContext.Current is set here. Building a ManagerConnection outside an operation
        /// call leaves it null, and the constructor throws. The callback is captured before
        /// AddConnection, so callback_ is already set by the time Dispatcher holds the instance.
        /// </summary>
        public ManagerConnection()
        {
            callback_ = OperationContext.Current.GetCallbackChannel<IControllerDuplexCallback>();
            Dispatcher.Instance.AddConnection(this);
        }

        #region IOperation Implementation

        /// <summary>
        /// Loads settings through SettingsManager on every call rather than keeping a copy. It
        /// serializes them with BaseStationSettings.Serialize and pushes the string to this
        /// session's client.
        /// </summary>
        public void GetServiceSettings()
        {
            Console.WriteLine("GetServiceSettings");
            try
            {
                Callback.ServiceSettings(
                    BaseStationSettings.Serialize(BaseStationService.SettingsManager.Load()));
            }
            catch (Exception e)
            {
                // Only the message goes to the log, while the full text with its stack trace goes
                // to Dispatcher. Each operation below repeats this catch pattern.
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        public void UpdateServiceSettings(string modifiedSettings)
        {
            try
            {
                // The string is deserialized before Save is called, so malformed input throws
                // first and nothing is saved.
                BaseStationService.SettingsManager.Save(
                    BaseStationSettings.Deserialize(modifiedSettings));
                // Runs only after Save has returned without throwing.
                BaseStationService.SettingsChanged();

                // Echoes the client's own string rather than re-serializing what was stored,
                // unlike GetServiceSettings.
                Callback.ServiceSettings(modifiedSettings);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        public void RetryQueuedFiles(string processorName)
        {
        }

        public void KeepAlive()
        {
            //NOP
        }

        /// <summary>
        /// Sends the connected notice first, then reads the embedded version.txt. That read is
        /// outside any try/catch, so a missing resource reaches the WCF caller as an
        /// ArgumentNullException instead of being reported through Dispatcher.
        /// </summary>
        public void QueryStatus()
        {
            Callback.Message(MessageType.DEBUG, "Service Connected.");
            TextReader r = GetInputFile("version.txt");
            string version = r.ReadLine();
        }

        private TextReader GetInputFile(string filename)
        {
            // GetExecutingAssembly returns the assembly containing this class, so the resource
            // must be embedded there and not in whichever assembly started the process.
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            string resource = "Calvarex.ObdeNo.BaseStationService";
            // For "version.txt" this builds "Calvarex.ObdeNo.BaseStationService.version.txt". The
            // name is case-sensitive and must match the embedded resource exactly.
            // GetManifestResourceStream returns null when there is no match, and StreamReader then
            // throws ArgumentNullException.
            return (new StreamReader(thisAssembly.GetManifestResourceStream(resource + "." + filename)));
        }

        #endregion

        #region IPC CONNECTION STATUS

        /// <summary>
        /// A true flag maps to MessageType.ERROR and false to DEBUG. The message goes straight to
        /// this session's callback with no try/catch, so a closed or faulted channel throws to
        /// whoever called this method.
        /// </summary>
        public void SendMessage(bool error, string message)
        {
            Callback.Message(error ? MessageType.ERROR : MessageType.DEBUG, message);
        }

        public void NotifyStateChange(string subsystem, string newState)
        {
        }

        #endregion

        /// <summary>
        /// Read-only access to the channel captured in the constructor. It is internal so other
        /// code in this assembly can talk to this client directly.
        /// </summary>
        internal IControllerDuplexCallback Callback
        {
            get { return callback_; }
        }

        /// <summary>
        /// Only asks the shared service to send its state. This method returns nothing and sends
        /// nothing on Callback itself.
        /// </summary>
        public void GetBaseStationStatus()
        {
            try
            {
                BaseStationService.SendServiceState();
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        public void GetAllObdeNoDetails()
        {
            try
            {
                // Null stands for "all nodes" here, as opposed to a single serial in
                // GetObdeNoDetails.
                BaseStationService.SendObdeNoDetails(null);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        /// <summary>
        /// A null serial makes the same call as GetAllObdeNoDetails, since both end in
        /// SendObdeNoDetails(null).
        /// </summary>
        public void GetObdeNoDetails(string serial)
        {
            try
            {
                BaseStationService.SendObdeNoDetails(serial);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        /// <summary>
        /// As in the other per-node operations, the serial goes to the shared service unchecked.
        /// How an unknown or empty serial is handled is decided there, and anything it throws is
        /// reported by the catch below.
        /// </summary>
        public void GetReadout(string serial)
        {
            try
            {
                BaseStationService.GetReadout(serial);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        public void SynchroniseMetaData()
        {
            try
            {
                BaseStationService.SyncMeta();
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        /// <summary>
        /// The folder string from the client is passed unchanged to ImportThumbDrive.
        /// </summary>
        public void DownloadFromThumbnail(string folder)
        {
            try
            {
                BaseStationService.ImportThumbDrive(folder);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        public void SendQueuedLogFiles()
        {
            try
            {
                BaseStationService.SendQueuedFiles();
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        /// <summary>
        /// The whole file arrives in memory as one byte array and is passed on, together with
        /// serial and filename, without any check here.
        /// </summary>
        public void UploadFile(string serial, string filename, byte[] contents)
        {
            try
            {
                BaseStationService.UploadFileToObdeNo(serial, filename, contents);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        /// <summary>
        /// Nothing in this method checks the serial or asks for confirmation before the delete is
        /// requested.
        /// </summary>
        public void DeleteAllLogs(string serial)
        {
            try
            {
                BaseStationService.DeleteAllLogs(serial);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        public void DownloadAllLogs(string serial)
        {
            try
            {
                BaseStationService.DownloadAllLogs(serial);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        public void DownloadTraceLogs(string serial, string path)
        {
            try
            {
                BaseStationService.DownloadTraceLogs(serial, path);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        public void DisconnectObdeNo(string serial)
        {
            try
            {
                BaseStationService.DisconnectObdeNo(serial);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        /// <summary>
        /// The flag goes through as given, so a repeated call with the same value is left to the
        /// shared service to handle. SetAutoMode below follows the same pattern.
        /// </summary>
        public void SetMaintenanceMode(string serial, bool enabled)
        {
            try
            {
                BaseStationService.SetMaintenanceMode(serial, enabled);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }
        
        public void SetAutoMode(string serial, bool enabled)
        {
            try
            {
                BaseStationService.SetAutoMode(serial, enabled);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }
        
        /// <summary>
        /// Takes only a serial, so the call names no particular operation to stop.
        /// </summary>
        public void Cancel(string serial)
        {
            try
            {
                BaseStationService.Cancel(serial);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        /// <summary>
        /// Pairs with DequeueFirmwareOrConfig, and both are keyed by serial and filename. The bytes
        /// are sent only when queuing.
        /// </summary>
        public void QueueFirmwareOrConfig(string serial, string filename, byte[] bytes)
        {
            try
            {
                BaseStationService.QueueFirmwareOrConfig(serial, filename, bytes);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        public void DequeueFirmwareOrConfig(string serial, string filename)
        {
            try
            {
                BaseStationService.DequeueFirmwareOrConfig(serial, filename);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        /// <summary>
        /// This method and the five calibration methods below differ only in the
        /// CalibrationCommands value they queue for the serial. This class checks no order between
        /// them, so a client can issue any of them at any time.
        /// </summary>
        public void CheckCalibrationPreconditions(string serial)
        {
            try
            {
                BaseStationService.QueueCalibrationCommand(serial, CalibrationCommands.CHECK_PRECONDITIONS);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        public void GetGPSFix(string serial)
        {
            try
            {
                BaseStationService.QueueCalibrationCommand(serial, CalibrationCommands.GET_GPS);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        public void GetCalibrationPoints(string serial)
        {
            try
            {
                BaseStationService.QueueCalibrationCommand(serial, CalibrationCommands.GET_POINTS);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        public void FinishCalibrationCollection(string serial)
        {
            try
            {
                BaseStationService.QueueCalibrationCommand(serial, CalibrationCommands.FINISH_COLLECTION);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        public void ApplyCalibration(string serial)
        {
            try
            {
                BaseStationService.QueueCalibrationCommand(serial, CalibrationCommands.APPLY_CALIBRATION);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }

        /// <summary>
        /// Queues DONE in the same way as the other steps. This class keeps no calibration state of
        /// its own that would need resetting.
        /// </summary>
        public void DoneCalibration(string serial)
        {
            try
            {
                BaseStationService.QueueCalibrationCommand(serial, CalibrationCommands.DONE);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                Dispatcher.Instance.SendMessage(MessageType.ERROR, e.ToString());
            }
        }
    }
}
