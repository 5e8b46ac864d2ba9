/*
 * Defines the duplex WCF contract between a controller client and the Windows service that manages
 * ObdeNo devices and their logs. Every operation in IControllerDuplex is one-way, so the client
 * sends a request and any data, status or error comes back later through calls on
 * IControllerDuplexCallback over the same session. Most requests name a device by its serial
 * string. MessageType and CalibrationStates type those callbacks, and ServiceConstants holds the
 * subsystem names and their state strings.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

using ObdeNo.IMUCalibration;

namespace Calvarex.ObdeNo.Win.ServiceController
{

    /// <summary>
    /// SessionMode.Required makes the binding keep a session for each client, which a duplex
    /// contract needs so the service can hold that client's callback channel and call it back.
    /// </summary>
    [ServiceContract(Namespace = "http://Calvarex.ObdeNo.ServiceController", SessionMode = SessionMode.Required, CallbackContract = typeof(IControllerDuplexCallback))]
    public interface IControllerDuplex
    {
        /// <summary>
        /// Like every operation here, this is one-way, so the caller gets no return value and no
        /// fault from the service; a failure can only be reported back through the callback.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void KeepAlive();

        [OperationContract(IsOneWay = true)]
        void GetBaseStationStatus();

		[OperationContract(IsOneWay = true)]
        void GetAllObdeNoDetails();

        [OperationContract(IsOneWay = true)]
        void GetObdeNoDetails(string serial);

        [OperationContract(IsOneWay = true)]
        void GetServiceSettings();

        /// <summary>
        /// Settings travel as one string in both directions, matching the ServiceSettings callback,
        /// and the contract does not fix their format.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void UpdateServiceSettings(string modifiedSettings);

        [OperationContract(IsOneWay = true)]
        void SynchroniseMetaData();

        [OperationContract(IsOneWay = true)]
        void SendQueuedLogFiles();

        [OperationContract(IsOneWay = true)]
        void DownloadFromThumbnail(string folder);

        /// <summary>
        /// The file travels whole as one byte array in a single message, so the binding's message
        /// size limits cap how large a file can be.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void UploadFile(string serial, string filename, byte[] contents);

        [OperationContract(IsOneWay = true)]
        void DeleteAllLogs(string serial);

        [OperationContract(IsOneWay = true)]
        void DownloadAllLogs(string serial);

        [OperationContract(IsOneWay = true)]
        void DownloadTraceLogs(string serial, string path);

        [OperationContract(IsOneWay = true)]
        void CancelObdeNoOperation(string serial);

        [OperationContract(IsOneWay = true)]
        void SetMenuMode(string serial, Boolean enabled);

        [OperationContract(IsOneWay = true)]
        void SendMenuModeMessage(string serial, string message);

        [OperationContract(IsOneWay = true)]
        void SetMaintenanceMode(string serial, Boolean enabled);

        [OperationContract(IsOneWay = true)]
        void SetAutoMode(string serial, Boolean enabled);

        [OperationContract(IsOneWay = true)]
        void SetROSEMode(string serial, Boolean enabled);

        [OperationContract(IsOneWay = true)]
        void DisconnectObdeNo(string serial);

        [OperationContract(IsOneWay = true)]
        void GetReadout(string serial);

        #region firmware upload
        /// <summary>
        /// DequeueFirmwareOrConfig takes the same serial and filename pair, without the bytes, to
        /// name a queued item.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void QueueFirmwareOrConfig(string serial, string filename, byte[] bytes);

        [OperationContract(IsOneWay = true)]
        void DequeueFirmwareOrConfig(string serial, string filename);

        [OperationContract(IsOneWay = true)]
        void Cancel(string serial);
        #endregion

        #region calibration
        /// <summary>
        /// The contract itself enforces no order among these calibration calls, so the service has
        /// to handle them arriving in any sequence.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void CheckCalibrationPreconditions(string serial);

        [OperationContract(IsOneWay = true)]
        void GetGPSFix(string serial);

        [OperationContract(IsOneWay = true)]
        void GetCalibrationPoints(string serial);

        [OperationContract(IsOneWay = true)]
        void FinishCalibrationCollection(string serial);

        [OperationContract(IsOneWay = true)]
        void ApplyCalibration(string serial);

        [OperationContract(IsOneWay = true)]
        void DoneCalibration(string serial);
        #endregion
    }

    /// <summary>
    /// Sent as the first argument of the Message callback.
    /// </summary>
    public enum MessageType
    {
        INFO,
        ERROR,
		TEST,
		DEBUG
    }

    // Use this interface to define what the service sends back to a callback
    public interface IControllerDuplexCallback
    {
        [OperationContract(IsOneWay = true)]
        void Message(MessageType msgType, string message);

        [OperationContract(IsOneWay = true)]
        void ServiceSettings(string settings);

		[OperationContract(IsOneWay = true)]
        void ObdeNoDetails(List<string> obdenoDetails);

        [OperationContract(IsOneWay = true)]
        void ServiceStatus(string Status);
        // this is what the user interface receives to indicate progress
        [OperationContract(IsOneWay = true)]
        void ProgressUpdate(string taskKey, string TaskLabel, int currentProgress, int maxProgress);

        [OperationContract(IsOneWay = true)]
        void CalibrationStateChange(string serial, CalibrationStates state, string message);

		[OperationContract(IsOneWay = true)]
        void ROSEUpdate(string serial, string ROSEValues);

        [OperationContract(IsOneWay = true)]
        void MenuModeMessages(string serial, string messages);
    }

    /// <summary>
    /// ION_IDLE, LOG_IDLE and UPLOAD_IDLE all equal "Idle", so a state string alone does not say
    /// which subsystem it came from and must be read together with its subsystem name.
    /// </summary>
    public static class ServiceConstants
    {
        public const string ION_SUBSYSTEM = "ObdeNoConnection";
        public const string ION_IDLE = "Idle";
        public const string ION_SCANNING = "Scanning";
        public const string ION_WAITING = "Waiting";
        public const string ION_CONNECTED = "Connected";
        public const string ION_RECEIVING = "Receiving";
        public const string ION_DELETING = "Deleting";

        public const string LOG_SUBSYSTEM = "LogProcessor";
        public const string LOG_IDLE = "Idle";
        public const string LOG_SYNCING_METADATA = "MetaSync";
        public const string LOG_PROCESSING = "Processing";

        public const string UPLOAD_SUBSYSTEM = "Uploader";
        public const string UPLOAD_IDLE = "Idle";
        public const string UPLOAD_UPLOADING = "Uploading";
    }
}
