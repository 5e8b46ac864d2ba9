/*
 * Presents an S200 SkyNode device connection to the UI as bindable properties: IMEI, operating
 * mode, GPS and satellite-link status, signal and volume, four IO indicators, and upload progress.
 * SetConnectionManager must run first. It rejects any manager that is not a
 * NewSkyNodeConnectionManager, subscribes to the manager's property changes, and registers two
 * repeating requests. Their callbacks copy results into private setters that raise PropertyChanged
 * for each property and any property derived from it. Firmware and phonebook files are read from
 * disk, name-checked and queued on the same manager. FileUploadProgressChanged relays upload
 * feedback back into base-class properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using System.IO.Ports;
using System.IO;

using Calvarex.Common.DeviceAPI;
using Calvarex.Common.NewSkyNode;
using Calvarex.Common.SkyNode;
using Calvarex.Common.Utilities;
using Calvarex.Common.LFA;

namespace Calvarex.Common.ViewModels
{
    public class NewSkyNodeViewModel : DeviceViewModel
    {
        private string imei;
        private string phonebookFilePath;
        private string opMode;
        private string gpsStatus;
        private int satComVolume;
        private int satComSignalStrength;
        private string satComStatus;

        /// <summary>
        /// Keyed by device IO line, this holds the indicator objects shown through IOStatus. It
        /// starts empty and is filled once in SetConnectionManager. StatusCallback only updates
        /// State on entries already present.
        /// </summary>
        private Dictionary<RequestSystemStatusOperation.IO, InputIndicator> ioStatus;

        private DateTime gpsTime;
        GPSData gpsData;

        public override string DeviceType
        {
            get
            {
                return "SkyNode";
            }
        }

        public bool IsS200 { get { return true; } }
        public string ModelNumberShort { get { return "S200"; } }
        public string ModelNumber { get { return this.Hardware; } }
        public string IMEI
        {
            get
            {
                return imei;
            }

            private set
            {
                imei = value;
                NotifyPropertyChanged("IMEI");
            }
        }

        public string PhonebookFilePath
        {
            get
            {
                return phonebookFilePath;
            }

            set
            {
                SetField(ref phonebookFilePath, value, "PhonebookFilePath");
            }
        }

        public string OpMode
        {
            get
            {
                return opMode;
            }

            private set
            {
                opMode = value;
                NotifyPropertyChanged("OpMode");
            }
        }

        public string GpsStatus
        {
            get
            {
                return gpsStatus;
            }

            private set
            {
                gpsStatus = value;
                NotifyPropertyChanged("GpsStatus");
                // GpsOnline has no backing field of its own, so its notification must be raised
                // here whenever the status text changes.
                NotifyPropertyChanged("GpsOnline");
            }
        }

        public bool GpsOnline
        {
            get
            {
                // This is an exact, case-sensitive match on one status sentence. A null status or
                // any other wording, even in a different letter case, yields false.
                return gpsStatus == "GPS has valid position fix.";
            }
        }

        protected int SatComVolume
        {
            get
            {
                return satComVolume;
            }

            private set
            {
                satComVolume = value;
                NotifyPropertyChanged("SatComVolume");
                NotifyPropertyChanged("SatComVolumeLevel");
            }
        }

        public string SatComVolumeLevel
        {
            get
            {
                // Maps the raw volume to text. 0 gives "Muted", 7 gives "Maximum", and 1 to 6 give
                // the digit itself (4 gives "4"). Anything outside 0 to 7, such as -1 or 8, gives
                // "Unknown".
                if (satComVolume < 0 || satComVolume > 7)
                    return "Unknown";

                if (satComVolume == 0)
                    return "Muted";

                if (satComVolume == 7)
                    return "Maximum";

                return satComVolume.ToString();
            }
        }

        public int SatComSignalStrength
        {
            get
            {
                //Return 0 bars on an invalid bar number.
                if (satComSignalStrength > 5)
                    return 0;

                // Only values above 5 are replaced. A stored 7 reads as 0 and a stored 3 as 3,
                // while a negative value is returned as it is.
                return satComSignalStrength;
            }

            private set
            {
                satComSignalStrength = value;
                NotifyPropertyChanged("SatComSignalStrength");
            }
        }

        public string SatComStatus
        {
            get
            {
                return satComStatus;
            }

            private set
            {
                satComStatus = value;
                NotifyPropertyChanged("SatComStatus");
                NotifyPropertyChanged("SatComOnline");
            }
        }

        public bool SatComOnline
        {
            get
            {
                return satComStatus == "Registered and Operating Properly.";
            }
        }

        public List<InputIndicator> IOStatus
        {
            get
            {
                // A new list is built on every read. StatusCallback changes State on the existing
                // indicator objects and raises no IOStatus notification.
                return ioStatus.Values.ToList();
            }
        }

        public DateTime GpsTime
        {
            get
            {
                return gpsTime;
            }

            private set
            {
                gpsTime = value;
                NotifyPropertyChanged("GpsTime");
            }
        }

        public GPSData GpsData
        {
            get
            {
                return gpsData;
            }

            private set
            {
                gpsData = value;
                NotifyPropertyChanged("GpsData");
            }
        }

        public NewSkyNodeViewModel(string connectionName)
            : base(connectionName)
        {
            ioStatus = new Dictionary<RequestSystemStatusOperation.IO, InputIndicator>();
        }

        public override void SetConnectionManager(ConnectionManager model)
        {
            // The type is checked before anything else, so a wrong manager throws
            // ArgumentException with no event subscribed and no repeated task registered.
            if (!(model is NewSkyNodeConnectionManager))
                throw new ArgumentException("Model must be of type NewSkyNodeConnectionManager", "model");

            base.SetConnectionManager(model);
            model.PropertyChanged += NewSkyNode_PropertyChangedEventHandler;

            // This is the initial copy, because the handler only reacts to later IMEI
            // notifications. Without it, IMEI would stay null until the manager next raised one.
            this.IMEI = ((NewSkyNodeConnectionManager)DeviceConnectionManager).IMEI;

            var gpsOperation = new RequestGPSDataOperation(GPSDataCallback);
                DeviceConnectionManager.AddToRepeatedTasks(gpsOperation, 1000);

            var statusOperation = new RequestSystemStatusOperation(StatusCallback);
            DeviceConnectionManager.AddToRepeatedTasks(statusOperation, 500);

            // setup ioStatus for indicators
            if (ioStatus != null && ioStatus.Count == 0)
            {
                // The empty-count guard stops a second SetConnectionManager call from re-adding
                // existing keys, which Dictionary.Add rejects with ArgumentException. These four
                // keys are the only IO lines StatusCallback updates.
                ioStatus.Add(RequestSystemStatusOperation.IO.OUTPUT_1, new InputIndicator("DOUT1", 6, null));
                ioStatus.Add(RequestSystemStatusOperation.IO.INPUT_1, new InputIndicator("DIN1", 7, null));
                ioStatus.Add(RequestSystemStatusOperation.IO.INPUT_2, new InputIndicator("DIN2", 12, null));
                ioStatus.Add(RequestSystemStatusOperation.IO.INPUT_3, new InputIndicator("DIN3", 13, null));
            }
        }

        private void GPSDataCallback(Operation operation)
        {
            RequestGPSDataOperation op = operation as RequestGPSDataOperation;

            if (op == null)
            {
                Logger.Error("Expected {0}, got {1}", typeof(RequestGPSDataOperation).ToString(), operation.GetType().ToString());
                return;
            }

            // A failed request is only logged and does not return. GpsTime and GpsData are still
            // overwritten with whatever the operation holds.
            if (!op.Result)
                Logger.Error("Request GPS Data Operation failed.");

            GpsTime = op.GpsTime;
            GpsData = op.GpsData;
        }

        /// <summary>
        /// Unlike GPSDataCallback, this returns on failure. Every status property then keeps its
        /// previous value until a later poll succeeds.
        /// </summary>
        private void StatusCallback(Operation operation)
        {
            RequestSystemStatusOperation op = operation as RequestSystemStatusOperation;

            if (op == null)
            {
                Logger.Error("Expected {0}, got {1}", typeof(RequestSystemStatusOperation).ToString(), operation.GetType().ToString());
                return;
            }

            if (!op.Result)
            {
                Logger.Error("Request System Status Operation failed.");
                return;
            }

            // One successful poll raises eight PropertyChanged events. OpMode and
            // SatComSignalStrength raise one each. GpsStatus, SatComStatus and SatComVolume raise
            // two each, because of their derived properties.
            OpMode = op.OpMode;
            GpsStatus = op.GpsStatus;
            SatComStatus = op.SatComStatus;
            SatComSignalStrength = op.SatComSignalStrength;
            SatComVolume = op.SatComVolume;

            foreach (RequestSystemStatusOperation.IO i in ioStatus.Keys)
            {
                // Each of the four keys is looked up in the operation's IOStatus, so the operation
                // must supply a value for every one of them.
                this.ioStatus[i].State = op.IOStatus[i];
            }
        }

        /// <summary>
        /// The base handler sees every event first. Only the IMEI name is then mapped onto this
        /// view model; all other names are left to the base handler.
        /// </summary>
        protected void NewSkyNode_PropertyChangedEventHandler(object sender, PropertyChangedEventArgs e)
        {
            this.ConnectionManager_PropertyChangedEventHandler(sender, e);

            // S200 specific mappings
            if (e.PropertyName == "IMEI")
            {
                IMEI = ((NewSkyNodeConnectionManager)this.DeviceConnectionManager).IMEI;
            }
        }
        /// <summary>
        /// UpdateFirmware and UpdatePhonebook both pass this callback to QueueFileUpload, so
        /// phonebook uploads report through the same base-class feedback and progress fields.
        /// Operations of any other type are ignored without logging.
        /// </summary>
        private void FileUploadProgressChanged(Operation operation)
        {
            var uploadFileop = operation as UploadFileOperation;

            if (uploadFileop == null)
                return;

            this.FirmwareUpdateInProgress = uploadFileop.FirmwareUpdateInProgress;
            // Update the user the status of the firmware upload
            this.FeedbackMessage = uploadFileop.UserFeedback;

            // Set the percentage of work complete
            Progress = uploadFileop.WriteProgress;
        }

        public override void UpdateFirmware()
        {
            if (FirmwareFilePath == null)
            {
                FeedbackMessage = "Please select a file";
                return;
            }

            // File.ReadAllBytes loads the whole file and throws if it is missing or unreadable;
            // that exception reaches the caller. An empty path passes the null check above and
            // throws here.
            byte[] fileBytes = File.ReadAllBytes(FirmwareFilePath);
            DeviceFile file = new DeviceFile(FirmwareFilePath, fileBytes, DeviceFile.FileType.Firmware);

            // The name is checked only after the bytes are read. A file with a rejected name is
            // therefore still read in full before the message is set.
            if (!DeviceFile.ValidFirmwareFilename(file.Filename))
            {
                FeedbackMessage = "File name is invalid";
                return;
            }

            // This if should not be false
            if (DeviceConnectionManager is NewSkyNodeConnectionManager)
            {
                ((NewSkyNodeConnectionManager)DeviceConnectionManager).QueueFileUpload(file, FileUploadProgressChanged);
            }
        }

        public override FileValid ValidateFirmwareFile(out string message)
        {
            throw new NotImplementedException();
        }

        public void UpdatePhonebook()
        {
            if (PhonebookFilePath == null)
            {
                FeedbackMessage = "Please select a file";
                return;
            }

            byte[] fileBytes = File.ReadAllBytes(PhonebookFilePath);
            DeviceFile file = new DeviceFile(PhonebookFilePath, fileBytes, DeviceFile.FileType.Phonebook);

            if (!DeviceFile.ValidatePhonebookFilename(file.Filename))
            {
                FeedbackMessage = "File name is invalid";
                return;
            }

            // This if should not be false
            if (DeviceConnectionManager is NewSkyNodeConnectionManager)
            {
                ((NewSkyNodeConnectionManager)DeviceConnectionManager).QueueFileUpload(file, FileUploadProgressChanged);
            }
        }

        public FileValid ValidatePhonebookFile(out string message)
        {
            message = "Valid Phonebook File.";

            return FileValid.Success;
        }

        public override void DisconnectDevice()
        {
            // OnDeviceManualDisconnect receives the current Connection before
            // base.DisconnectDevice runs.
            OnDeviceManualDisconnect(this.DeviceConnectionManager.Connection);
            base.DisconnectDevice();
        }
    }
}
