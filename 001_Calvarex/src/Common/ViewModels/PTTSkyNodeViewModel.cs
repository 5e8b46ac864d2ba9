/*
 * Presents a push-to-talk S200 SkyNode connection to the UI. SetConnectionManager accepts only a
 * PTTSkyNodeConnectionManager, then registers repeating GPS and status requests whose callbacks
 * copy each result into private setters that raise PropertyChanged. Mode, scanning and talk-group
 * values are not polled. PTTSkyNode_PropertyChangedEventHandler re-reads them from the manager
 * whenever it raises PropertyChanged with the matching name. Commands for mode, talk groups and
 * the talk-group floor are passed to the manager. Firmware and phonebook files are read from disk,
 * name-checked and queued for upload, with FileUploadProgressChanged relaying progress back.
 */
namespace Calvarex.Common.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using Calvarex.Common.DeviceAPI;
    using Calvarex.Common.LFA;
    using Calvarex.Common.NewSkyNode;
    using Calvarex.Common.SkyNode;
    using Calvarex.Common.SkyNodePTT;
    using Calvarex.Common.Utilities;

    public class PTTSkyNodeViewModel : DeviceViewModel
    {
        private string phonebookFilePath;
        private string imei;
        private PTTDeviceMode mode;
        private bool isScanning;

        /// <summary>
        /// Starts as an empty list so TalkGroups is never null before the manager first reports its
        /// talk groups.
        /// </summary>
        private List<PTTGroupInfo> talkGroups = new List<PTTGroupInfo>();
        /// <summary>
        /// Stays 0 until the manager raises CurrentTalkGroup. RequestTalkGroupFloor and
        /// ReleaseTalkGroupFloor send whatever value is cached here.
        /// </summary>
        private int currentTalkGroup;
        private bool tgActive;
        private bool talking;

        private string opMode;
        private string gpsStatus;
        private int satComVolume;
        private int satComSignalStrength;
        private string satComStatus;

        private Dictionary<RequestSystemStatusOperation.IO, InputIndicator> ioStatus;

        private DateTime gpsTime;
        GPSData gpsData;

        public PTTSkyNodeViewModel(string connectionName)
            : base(connectionName)
        {
            ioStatus = new Dictionary<RequestSystemStatusOperation.IO, InputIndicator>();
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


        public override void SetConnectionManager(ConnectionManager model)
        {
            // The type is checked before the base call, so a manager of any other type throws
            // ArgumentException with no subscription or repeated task in place.
            if (!(model is PTTSkyNodeConnectionManager))
                throw new ArgumentException("Model must be of type PTTSkyNodeConnectionManager", "model");

            base.SetConnectionManager(model);
            model.PropertyChanged += PTTSkyNode_PropertyChangedEventHandler;

            // This is a one-time IMEI read. PTTSkyNode_PropertyChangedEventHandler does not map
            // IMEI, so later IMEI changes on the manager are not copied here.
            this.IMEI = ((NewSkyNodeConnectionManager)DeviceConnectionManager).IMEI;

            var gpsOperation = new RequestGPSDataOperation(GPSDataCallback);
            // GPS and status polling are registered as repeated tasks with 1000 and 500
            // respectively. Their callbacks are the only writers of the GPS, satellite-link and IO
            // properties.
            DeviceConnectionManager.AddToRepeatedTasks(gpsOperation, 1000);

            var statusOperation = new RequestSystemStatusOperation(StatusCallback);
            DeviceConnectionManager.AddToRepeatedTasks(statusOperation, 500);

            // setup ioStatus for indicators
            if (ioStatus != null && ioStatus.Count == 0)
            {
                // Filling only an empty dictionary means a repeated SetConnectionManager call
                // never re-adds these keys, which Dictionary.Add would reject with
                // ArgumentException.
                ioStatus.Add(RequestSystemStatusOperation.IO.OUTPUT_1, new InputIndicator("DOUT1", 6, null));
                ioStatus.Add(RequestSystemStatusOperation.IO.INPUT_1, new InputIndicator("DIN1", 7, null));
                ioStatus.Add(RequestSystemStatusOperation.IO.INPUT_2, new InputIndicator("DIN2", 12, null));
                ioStatus.Add(RequestSystemStatusOperation.IO.INPUT_3, new InputIndicator("DIN3", 13, null));
            }
        }

        /// <summary>
        /// Runs for each GPS poll result. An operation of another type is logged and skipped.
        /// </summary>
        private void GPSDataCallback(Operation operation)
        {
            RequestGPSDataOperation op = operation as RequestGPSDataOperation;

            if (op == null)
            {
                Logger.Error("Expected {0}, got {1}", typeof(RequestGPSDataOperation).ToString(), operation.GetType().ToString());
                return;
            }

            // Failure is only logged, so GpsTime and GpsData are overwritten with whatever the
            // failed operation holds.
            if (!op.Result)
                Logger.Error("Request GPS Data Operation failed.");

            GpsTime = op.GpsTime;
            GpsData = op.GpsData;
        }

        /// <summary>
        /// Runs for each status poll result. On failure it returns before any assignment, so the
        /// previous status values remain until a later poll succeeds.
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
                // Only the four keys added in SetConnectionManager are updated, each looked up in
                // the operation's IOStatus. The indicator objects are kept; only their State
                // changes.
                this.ioStatus[i].State = op.IOStatus[i];
            }
        }

        /// <summary>
        /// Base handling runs first for every event, then the property name picks which PTT value
        /// to re-read from the manager. Names must match the manager's property names exactly, and
        /// unlisted names change nothing in this class.
        /// </summary>
        private void PTTSkyNode_PropertyChangedEventHandler(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.ConnectionManager_PropertyChangedEventHandler(sender, e);

            // S200 specific mappings
            if (e.PropertyName == "Mode")
            {
                Mode = ((PTTSkyNodeConnectionManager)this.DeviceConnectionManager).Mode;
            }

            if (e.PropertyName == "IsScanning")
            {
                IsScanning = ((PTTSkyNodeConnectionManager)this.DeviceConnectionManager).IsScanning;
            }

            if (e.PropertyName == "TalkGroups")
            {
                // Takes whatever list the manager's TalkGroups returns and notifies. Nothing is
                // merged with the previous list.
                TalkGroups = ((PTTSkyNodeConnectionManager)this.DeviceConnectionManager).TalkGroups;
            }

            if (e.PropertyName == "CurrentTalkGroup")
            {
                CurrentTalkGroup = ((PTTSkyNodeConnectionManager)this.DeviceConnectionManager).CurrentTalkGroup;
            }

            if (e.PropertyName == "Talking")
            {
                Talking = ((PTTSkyNodeConnectionManager)this.DeviceConnectionManager).Talking;
            }

            if (e.PropertyName == "TalkGroupActive")
            {
                TalkGroupActive = ((PTTSkyNodeConnectionManager)this.DeviceConnectionManager).TalkGroupActive;
            }
        }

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

        /// <summary>
        /// Changes only through the manager's Mode notification. ChangeMode reads it to decide
        /// which mode to request next.
        /// </summary>
        public PTTDeviceMode Mode
        {
            get
            {
                return mode;
            }

            private set
            {
                mode = value;
                NotifyPropertyChanged("Mode");
            }
        }

        public bool IsScanning
        {
            get
            {
                return isScanning;
            }

            private set
            {
                isScanning = value;
                NotifyPropertyChanged("IsScanning");
            }
        }

        public List<PTTGroupInfo> TalkGroups
        {
            get
            {
                return talkGroups;
            }

            private set
            {
                talkGroups = value;
                NotifyPropertyChanged("TalkGroups");
            }
        }

        public int CurrentTalkGroup
        {
            get
            {
                return currentTalkGroup;
            }

            private set
            {
                currentTalkGroup = value;
                NotifyPropertyChanged("CurrentTalkGroup");
            }
        }

        public bool TalkGroupActive
        {
            get
            {
                return tgActive;
            }

            private set
            {
                tgActive = value;
                NotifyPropertyChanged("TalkGroupActive");
            }
        }

        public bool Talking
        {
            get
            {
                return talking;
            }

            private set
            {
                talking = value;
                NotifyPropertyChanged("Talking");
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
                NotifyPropertyChanged("GpsOnline");
            }
        }

        /// <summary>
        /// True only for this exact status sentence; null or differently worded text gives false.
        /// </summary>
        public bool GpsOnline
        {
            get
            {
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

        /// <summary>
        /// Worked values: 0 shows "Muted", 7 shows "Maximum", 5 shows "5", and -2 or 9 show
        /// "Unknown".
        /// </summary>
        public string SatComVolumeLevel
        {
            get
            {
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

                // Values above 5 become 0, so 6 reads as 0. Values 0 to 5 and negative values are
                // returned unchanged.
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
                // A fresh list is built on each read. Status polls change the indicators' State
                // and do not raise an IOStatus notification.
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

        /// <summary>
        /// Asks the manager for the current mode. This view model's Mode changes only when the
        /// manager later raises PropertyChanged for Mode.
        /// </summary>
        public void RequestMode()
        {
            (this.DeviceConnectionManager as PTTSkyNodeConnectionManager).RequestMode();
        }

        /// <summary>
        /// Toggles between the two push modes. A current PushToTalk requests PushToTransmit, and
        /// any other current value requests PushToTalk. Mode itself is not changed here, and the
        /// caller's callback goes to the queued operation.
        /// </summary>
        public void ChangeMode(Operation.OperationCompletedCallback callback)
        {
            PTTDeviceMode newMode = (Mode == PTTDeviceMode.PushToTalk) ? PTTDeviceMode.PushToTransmit : PTTDeviceMode.PushToTalk;
            this.DeviceConnectionManager.QueueOperation(new RequestPTTDeviceModeSetOperation(newMode, callback));
        }

        /// <summary>
        /// Passes the manager's result straight through to the caller.
        /// </summary>
        public List<PhonebookEntry> GetPhonebookEntries()
        {
            return (this.DeviceConnectionManager as PTTSkyNodeConnectionManager).GetPhonebookEntries();
        }

        public void RequestTalkGroupStatus()
        {
            (this.DeviceConnectionManager as PTTSkyNodeConnectionManager).RequestTalkGroupStatus();
        }

        /// <summary>
        /// Only forwards the request. CurrentTalkGroup updates when the manager reports the change,
        /// so a floor request made before that still uses the previous group.
        /// </summary>
        public void ChangeTalkGroup(int newTalkGroup)
        {
            (this.DeviceConnectionManager as PTTSkyNodeConnectionManager).ChangeTalkGroup(newTalkGroup);
        }

        /// <summary>
        /// Uses the cached currentTalkGroup, which is 0 until the manager has reported a talk
        /// group.
        /// </summary>
        public void RequestTalkGroupFloor()
        {
            (this.DeviceConnectionManager as PTTSkyNodeConnectionManager).RequestTalkGroupFloor(this.currentTalkGroup);
        }

        public void ReleaseTalkGroupFloor()
        {
            (this.DeviceConnectionManager as PTTSkyNodeConnectionManager).ReleaseTalkGroupFloor(this.currentTalkGroup);
        }

        /// <summary>
        /// Progress callback for both firmware and phonebook uploads; non-upload operations are
        /// ignored. It writes the base-class in-progress flag, feedback text and progress.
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

        /// <summary>
        /// Null path, whole-file read, name check and queueing run in that order. Each failed check
        /// sets FeedbackMessage and returns without queueing, and read errors from
        /// File.ReadAllBytes are not caught here.
        /// </summary>
        public override void UpdateFirmware()
        {
            if (FirmwareFilePath == null)
            {
                FeedbackMessage = "Please select a file";
                return;
            }

            byte[] fileBytes = File.ReadAllBytes(FirmwareFilePath);
            DeviceFile file = new DeviceFile(FirmwareFilePath, fileBytes, DeviceFile.FileType.Firmware);

            // The name check runs after the bytes are read, so a rejected name still costs a full
            // file read.
            if (!DeviceFile.ValidFirmwareFilename(file.Filename))
            {
                FeedbackMessage = "File name is invalid";
                return;
            }

            // This if should not be false
            if (DeviceConnectionManager is PTTSkyNodeConnectionManager)
            {
                ((PTTSkyNodeConnectionManager)DeviceConnectionManager).QueueFileUpload(file, FileUploadProgressChanged);
            }
        }

        public override FileValid ValidateFirmwareFile(out string message)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Follows the same steps as UpdateFirmware, using PhonebookFilePath. The phonebook number
        /// is not range-checked here and goes to QueueFileUpload along with the file.
        /// </summary>
        public void UpdatePhonebook(int phonebook)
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
            if (DeviceConnectionManager is PTTSkyNodeConnectionManager)
            {
                ((PTTSkyNodeConnectionManager)DeviceConnectionManager).QueueFileUpload(file, FileUploadProgressChanged, phonebook);
            }
        }

        public FileValid ValidatePhonebookFile(out string message)
        {
            message = "Valid Phonebook File.";

            return FileValid.Success;
        }
    }
}
