/*
 * Holds the bindable state for one connected device and drives that device through a connection
 * manager. Once SetConnectionManager runs, it registers repeating poll operations and device
 * notifications, and their callbacks copy status, GPS and inbox counts into properties that raise
 * change events. Outgoing text and form messages go into Messages as Pending and are queued on a
 * background task. They then become Failed, Unknown or Sent through the queue callback, the
 * transmit-complete notification, an unplug event or a later status query. Phonebook transfer,
 * firmware validation and update, event commands and an EEPROM log read are queued on the same
 * manager, with results reported through FeedbackMessage, ErrorMessage and Progress. Methods that
 * use CurrentSkyNodeConnectionManager without a null check need SetConnectionManager to have run
 * first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

using Calvarex.Common.DeviceAPI;
using Calvarex.Common.SkyNode;
using Calvarex.Common.Services;
using Calvarex.Common.REST;
using Calvarex.Common.Utilities;

namespace Calvarex.Common.ViewModels
{
    /// <summary>
    /// Device view model whose own PropertyChanged event is also used internally, to chain
    /// dependent notifications and to rebuild polling when BackgroundMode changes.
    /// </summary>
    public class SkyNodeViewModel : DeviceViewModel
    {
        // The maximum number of bytes for the Payload of the Inmarsat SBD message.
        private const int MAX_FORM_MESSAGE_PAYLOAD_BYTES = 500;
        private bool selected;
        /// <summary>
        /// Selects the polling profile; SetupRepeatingOperations shows what each value schedules.
        /// </summary>
        private bool backgroundMode;
        private const string UNKNOWN_ICON_PATH = "/Calvarex.MaintenanceToolkit;component/Images/Unknown.jpg";
        private const string S100_ICON_PATH =    "/Calvarex.MaintenanceToolkit;component/Images/S100.jpg";
        private const string S200_ICON_PATH =    "/Calvarex.MaintenanceToolkit;component/Images/S200.jpg";
        
        private string satelliteIMEI;
        private string potsFirmware;
        private string _vehicleName;

        /// <summary>
        /// Holds both incoming ("MT") and outgoing ("MO") messages; status updates elsewhere find
        /// outgoing entries in this collection by MessageID.
        /// </summary>
        public ObservableCollection<SBDMessage> Messages { get; set; } = new ObservableCollection<SBDMessage>();

        private string opMode;
        private string gpsStatus;
        private int satComVolume;
        private int satComSignalStrength;
        private string satComStatus;
        /// <summary>
        /// Keyed by device IO channel. SetConnectionManager fills it once, per model, and
        /// StatusCallback then updates it in place, so bindings to the InputIndicator objects see
        /// state changes without the collection being replaced.
        /// </summary>
        private Dictionary<RequestSystemStatusOperation.IO, InputIndicator> ioStatus;
        /// <summary>
        /// Only NewMessageCallback changes this; the property has no setter, so that method raises
        /// the change event by hand.
        /// </summary>
        private int unreadMessagesCount;

        private DateTime gpsTime;
        private GPSData gpsData;


        /// <summary>
        /// Delegates registered with the manager for incoming-message and transmit-complete
        /// notifications.
        /// </summary>
        private ConnectionManager.NotificationReceivedHandler newMessageHandler;
        private ConnectionManager.NotificationReceivedHandler transmitCompleteHandler;

        protected PhoneViewModel lastPhoneVM;

        const string FILETYPE_ERROR_STRING = "The firmware file must be a hex file with the *.hex file extension.";
        const string CORRUPTED_ERROR_STRING = "The firmware file is incorrectly formatted. It may have been modified or corrupted.";
        const string FORMAT_ERROR_STRING = "An error occurred while verifying the firmware file. It may have been modified or corrupted.";
        const string CHECKSUM_WARN_STRING = "\uE117 There is an error in the firmware file's checksum. The file may have been modified or corrupted.";
        /// <summary>
        /// The {0} placeholder receives ModelNumberShort in ValidateFirmwareFile.
        /// </summary>
        const string FILENAME_WARN_STRING = "\uE117 Warning: File name does not match expected pattern. \nEnsure that the firmware file is intendend for an {0}.";
        #region SkyNodeViewModel
        /// <summary>
        /// Poll periods passed to AddToRepeatedTasks. They are read only when
        /// SetupRepeatingOperations runs, so a changed value affects polling from the next setup
        /// onwards.
        /// </summary>
        protected int statusCheckInterval = 500;
        protected int phoneCallStatusCheckInterval = 5000;
        protected int gpsCheckInterval = 1000;

        /// <summary>
        /// Subscribing to its own PropertyChanged lets OnPropertyChanged react to this class's
        /// property changes; ioStatus starts empty and gets its entries in SetConnectionManager.
        /// </summary>
        public SkyNodeViewModel(string connectionName) : base(connectionName)
        {
            ioStatus = new Dictionary<RequestSystemStatusOperation.IO, InputIndicator>();
            PropertyChanged += OnPropertyChanged;
        }

        /// <summary>
        /// A BackgroundMode change reschedules polling, a Hardware change refreshes IconPath, and a
        /// Serial or VehicleName change refreshes UILabel, because those computed properties raise
        /// no events themselves.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "BackgroundMode")
            {
                SetupRepeatingOperations();
            }
            if (e.PropertyName == "Hardware")
            {
                NotifyPropertyChanged("IconPath");
            }
            if (e.PropertyName == "Serial" || e.PropertyName == "VehicleName")
            {
                // If the serial or vehicle name changes, then we need
                // to update the UILabel
                NotifyPropertyChanged("UILabel");
            }
        } 

        public bool Selected
        {
            get { return selected; }
            set
            {
                selected = value;
                // Notifies on every set, even when the value is unchanged.
                NotifyPropertyChanged("Selected");
            }
        }

        public bool BackgroundMode
        {
            get { return backgroundMode; }
            set
            {
                // The equality guard matters because the notification triggers
                // SetupRepeatingOperations; setting the same value again does not rebuild the
                // repeated tasks.
                if (backgroundMode != value)
                {
                    backgroundMode = value;
                    NotifyPropertyChanged("BackgroundMode");
                }
            }
        }

        public string IconPath
        {
            get
            {
                // The checks run in order, so a Hardware string containing both "S100" and "S200"
                // gets the S100 icon; null or any other text gives the unknown icon.
                if (Hardware != null && Hardware.Contains("S100"))
                {
                    return S100_ICON_PATH;
                }
                else if (Hardware != null && Hardware.Contains("S200"))
                {
                    return S200_ICON_PATH;
                }
                else
                {
                    return UNKNOWN_ICON_PATH;
                }
            }
        }

        public string SatelliteIMEI
        {
            get { return satelliteIMEI; }
            private set
            {
                satelliteIMEI = value;
                NotifyPropertyChanged("SatelliteIMEI");
            }
        }

        public string POTS_FirmwareVersion
        {
            // Reads "N/A" until the connection manager reports FirmwarePOTS.
            get { return potsFirmware == null ? "N/A" : potsFirmware; }
            private set
            {
                potsFirmware = value;
                NotifyPropertyChanged("POTS_FirmwareVersion");
            }
        }

        public string ModelNumberShort
        {
            get
            {
                if (Hardware != null)
                {
                    // Returns the text before the first dash, so "S200-01" gives "S200". A string
                    // with no dash (IndexOf returns -1) or one starting with a dash (index 0) is
                    // returned whole, and null Hardware gives null.
                    int d = Hardware.IndexOf('-');
                    if (d > 0 && d < Hardware.Length)
                    {
                        return Hardware.Substring(0, d);
                    }
                    else
                    {
                        return Hardware;
                    }
                }
                else
                {
                    return null;
                }
            }
        }
        public bool IsS200
        {
            get
            {
                return Hardware.Contains("S200");
            }
        }

        public string VehicleName
        {
            get { return _vehicleName; }
            set
            {
                _vehicleName = value;
                NotifyPropertyChanged("VehicleName");
            }
        }

        public string UILabel
        {
            get
            {
                // Falls back to the serial when no vehicle name is set; for example, Serial "1234"
                // with no name shows "SN: 1234".
                return (VehicleName != null) ? VehicleName : "SN: " + Serial;
            }
        }

        public int StatusCheckInterval
        {
            get { return statusCheckInterval; }
            set { statusCheckInterval = value; }
        }

        public string OpMode
        {
            get { return opMode; }
            private set
            {
                // Also raises EmergencyModeActive, because that property is computed from OpMode.
                opMode = value;
                NotifyPropertyChanged("OpMode");
                NotifyPropertyChanged("EmergencyModeActive");
            }
        }
        /// <summary>
        /// True only for this exact status text from the device; any other wording, including null,
        /// counts as not in emergency mode.
        /// </summary>
        public bool EmergencyModeActive { get { return OpMode == "Emergency Operating Mode."; } }

        public string GpsStatus
        {
            get { return gpsStatus; }
            private set
            {
                // Also raises GpsOnline, which is computed from this text.
                gpsStatus = value;
                NotifyPropertyChanged("GpsStatus");
                NotifyPropertyChanged("GpsOnline");
            }
        }
        public bool GpsOnline { get { return gpsStatus == "GPS has valid position fix."; } }

        protected int SatComVolume
        {
            get { return satComVolume; }
            private set
            {
                // Also raises SatComVolumeLevel, because the text form derives from this value.
                satComVolume = value;
                NotifyPropertyChanged("SatComVolume");
                NotifyPropertyChanged("SatComVolumeLevel");
            }
        }
        public string SatComVolumeLevel
        {
            get
            {
                // A value below 0 or above 7 gives "Unknown", 0 gives "Muted" and 7 gives
                // "Maximum"; 1 to 6 give their digits, so 4 gives "4".
                if (satComVolume < 0 || satComVolume > 7)
                    return "Unknown";
                else if (satComVolume == 0)
                    return "Muted";
                else if (satComVolume == 7)
                    return "Maximum";
                else
                    return satComVolume.ToString();
            }
        }

        public int SatComSignalStrength
        {
            get
            {
                // Values above 5 read as 0, so 9 reads 0 and 3 reads 3; negative values pass
                // through unchanged.
                return (satComSignalStrength > 5) ? 0 : satComSignalStrength;
            }
            private set
            {
                satComSignalStrength = value;
                NotifyPropertyChanged("SatComSignalStrength");
            }
        }

        public string SatComStatus
        {
            get { return satComStatus; }
            private set
            {
                satComStatus = value;
                NotifyPropertyChanged("SatComStatus");
                NotifyPropertyChanged("SatComOnline");
            }
        }
        /// <summary>
        /// Uses the same exact-text comparison as GpsOnline.
        /// </summary>
        public bool SatComOnline { get { return satComStatus == "Registered and Operating Properly."; } }
        
        /// <summary>
        /// Builds a new list on every read, but the InputIndicator objects inside it are the shared
        /// ones that StatusCallback updates.
        /// </summary>
        public List<InputIndicator> IOStatus { get { return ioStatus.Values.ToList(); } }

        public int UnreadMessagesCount
        {
            get { return unreadMessagesCount; }
        }

        public int GPSCheckInterval
        {
            get { return gpsCheckInterval; }
            set { gpsCheckInterval = value; }
        }

        public DateTime GpsTime
        {
            get { return gpsTime; }
            private set
            {
                gpsTime = value;
                NotifyPropertyChanged("GpsTime");
            }
        }
        public GPSData GpsData
        {
            get { return gpsData; }
            private set
            {
                gpsData = value;
                NotifyPropertyChanged("GpsData");
            }
        }

        public PhoneViewModel Phone { get; protected set; }
        public PhoneService PhoneService { get; set; }


        /// <summary>
        /// Runs on each connection, so each step copes with state left over from a previous manager
        /// rather than assuming a fresh view model.
        /// </summary>
        public override void SetConnectionManager(ConnectionManager connectionManager)
        {
            // The lines below read DeviceConnectionManager straight after this call, so they rely
            // on the base having stored the new manager.
            base.SetConnectionManager(connectionManager);

            DeviceConnectionManager.PropertyChanged += OnConnectionManagerPropertyChanged;

            DeviceConnectionManager.DeviceUnplugged += OnConnectionManagerUnplugged;

            SatelliteIMEI = CurrentSkyNodeConnectionManager.SatelliteIMEI;
            // SetupRepeatingOperations does nothing while no manager is set, so this is the first
            // point at which polling can be scheduled.
            SetupRepeatingOperations();

            newMessageHandler = ReceivedNewMessageNotificationHandler;
            transmitCompleteHandler = MessageTransmitCompleteNotificationHandler;
            CurrentSkyNodeConnectionManager.RegisterForNotifications(typeof(NewMessageNotification), newMessageHandler);
            CurrentSkyNodeConnectionManager.RegisterForNotifications(typeof(MessageTransmitCompleteNotification), transmitCompleteHandler);
                        

            // Phone and PhoneService are created once and rebound to the new manager afterwards,
            // so existing bindings to them keep working across reconnects.
            if (ModelNumberShort.Contains("S200"))
            {
                if (Phone == null)
                {
                    Phone = new PhoneViewModel(CurrentSkyNodeConnectionManager);
                    NotifyPropertyChanged("Phone");
                }
                else
                {
                    Phone.SetConnectionManager(CurrentSkyNodeConnectionManager);
                }

                if(PhoneService == null)
                {
                    PhoneService = new PhoneService(Phone, CurrentSkyNodeConnectionManager);
                    NotifyPropertyChanged("PhoneService");
                }
                else
                {
                    PhoneService.PhoneViewModel = Phone;
                    PhoneService.ConnectionManager = CurrentSkyNodeConnectionManager;
                }

                // Issue an initial RequestCallState to populate phone call state fields in the UI.
                DeviceConnectionManager.QueueOperation(new RequestCallStateOperation());

                // Filled only when empty because Dictionary.Add throws on a duplicate key, which
                // would happen on a second SetConnectionManager call. The numbers are passed to
                // InputIndicator exactly as written.
                if (ioStatus != null && ioStatus.Count == 0)
                {
                    ioStatus.Add(RequestSystemStatusOperation.IO.INPUT_1, new InputIndicator("DIN1", 7));
                    ioStatus.Add(RequestSystemStatusOperation.IO.INPUT_2, new InputIndicator("DIN2", 12));
                    ioStatus.Add(RequestSystemStatusOperation.IO.INPUT_3, new InputIndicator("DIN3", 13));
                }
            }

            // S100 devices get six digital inputs plus entries for OUTPUT_1 and IGN_INPUT, and
            // those last two are created with the extra arguments (null, true).
            if (ModelNumberShort.Contains("S100"))
            {
                if (ioStatus != null && ioStatus.Count == 0)
                {
                    ioStatus.Add(RequestSystemStatusOperation.IO.INPUT_1, new InputIndicator("DIN1", 8));
                    ioStatus.Add(RequestSystemStatusOperation.IO.INPUT_2, new InputIndicator("DIN2", 21));
                    ioStatus.Add(RequestSystemStatusOperation.IO.INPUT_3, new InputIndicator("DIN3", 22));
                    ioStatus.Add(RequestSystemStatusOperation.IO.INPUT_4, new InputIndicator("DIN4", 23));
                    ioStatus.Add(RequestSystemStatusOperation.IO.INPUT_5, new InputIndicator("DIN5", 24));
                    ioStatus.Add(RequestSystemStatusOperation.IO.INPUT_6, new InputIndicator("DIN6", 25));
                    ioStatus.Add(RequestSystemStatusOperation.IO.OUTPUT_1, new InputIndicator("OUT1", 13, null, true));
                    ioStatus.Add(RequestSystemStatusOperation.IO.IGN_INPUT, new InputIndicator("IGN", 20, null, true));
                }
            }

            // Query the status of messages whose status is unknown
            CheckUnknownMessages();
        }

        /// <summary>
        /// Marking these messages Unknown puts them in the set that CheckUnknownMessages queries
        /// after the next SetConnectionManager call.
        /// </summary>
        private void OnConnectionManagerUnplugged(object sender, EventArgs e)
        {
            // this method sets the message status of all pending messages to unknown if the device is unplugged

            foreach (var sbdMessage in Messages)
            {
                if (sbdMessage.Status == SBDMessage.StatusCode.Pending)
                {
                    sbdMessage.Status = SBDMessage.StatusCode.Unknown;
                }
            }
        }

        /// <summary>
        /// Rebuilds the repeating poll tasks for the current mode. The call-state and message-query
        /// tasks are removed before being added again, so only one of each is registered.
        /// </summary>
        private void SetupRepeatingOperations()
        {
            if (CurrentSkyNodeConnectionManager != null)
            {
                if (ModelNumberShort.Contains("S200"))
                {
                    Logger.Debug("Adding RequestCallState to repeating operations.");
                    // Runs only for S200 models and in both background and foreground mode.
                    CurrentSkyNodeConnectionManager.RemoveFromRepeatedTasks<RequestCallStateOperation>();
                    CurrentSkyNodeConnectionManager.AddToRepeatedTasks(new RequestCallStateOperation(), phoneCallStatusCheckInterval);
                }
                // Background mode stops GPS and status polling and keeps only the inbox query,
                // which then runs at messageCheckBackgroundModeInterval (10000) instead of
                // messageCheckInterval (30000).
                if(BackgroundMode)
                {
                    Logger.Debug("Setting repeated operations for BACKGROUND mode.");
                    CurrentSkyNodeConnectionManager.RemoveFromRepeatedTasks<RequestGPSDataOperation>();
                    CurrentSkyNodeConnectionManager.RemoveFromRepeatedTasks<RequestSystemStatusOperation>();
                    CurrentSkyNodeConnectionManager.RemoveFromRepeatedTasks<QueryForNewMessagesOperation>();
                    QueryForNewMessagesOperation newMsgOp = new QueryForNewMessagesOperation(NewMessageCallback);
                    CurrentSkyNodeConnectionManager.AddToRepeatedTasks(newMsgOp, messageCheckBackgroundModeInterval);
                }
                else
                {
                    Logger.Debug("Setting repeated operations for FOREGROUND mode");
                    // Removes the background inbox query first, then adds GPS at gpsCheckInterval
                    // (1000), status at statusCheckInterval (500) and the inbox query at
                    // messageCheckInterval (30000). DeviceConnectionManager and
                    // CurrentSkyNodeConnectionManager are the same object here.
                    CurrentSkyNodeConnectionManager.RemoveFromRepeatedTasks<QueryForNewMessagesOperation>();

                    RequestGPSDataOperation gpsOp = new RequestGPSDataOperation(GPSDataCallback);
                    DeviceConnectionManager.AddToRepeatedTasks(gpsOp, gpsCheckInterval);

                    RequestSystemStatusOperation statusOp = new RequestSystemStatusOperation(StatusCallback);
                    DeviceConnectionManager.AddToRepeatedTasks(statusOp, statusCheckInterval);

                    QueryForNewMessagesOperation newMsgOp = new QueryForNewMessagesOperation(NewMessageCallback);
                    DeviceConnectionManager.AddToRepeatedTasks(newMsgOp, messageCheckInterval);
                }
            }            
        }

        /// <summary>
        /// Also raises CurrentSkyNodeConnectionManager, because that property is a cast of this
        /// one.
        /// </summary>
        public override ConnectionManager DeviceConnectionManager
        {
            get { return mDeviceConnectionManager; }
            protected set 
            {
                mDeviceConnectionManager = value;
                NotifyPropertyChanged("DeviceConnectionManager");
                NotifyPropertyChanged("CurrentSkyNodeConnectionManager");
            }
        }

        public SkyNodeConnectionManager CurrentSkyNodeConnectionManager
        {
            // The as-cast gives null when the manager is not a SkyNodeConnectionManager.
            get { return DeviceConnectionManager as SkyNodeConnectionManager; }
        }

        /// <summary>
        /// Whenever the manager reports a change to one of the two values this view model mirrors,
        /// it copies that value across.
        /// </summary>
        protected void OnConnectionManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SatelliteIMEI")
            {
                SatelliteIMEI = CurrentSkyNodeConnectionManager.SatelliteIMEI;
            }
            if (e.PropertyName == "FirmwarePOTS")
            {
                POTS_FirmwareVersion = CurrentSkyNodeConnectionManager.FirmwarePOTS;
            }
        }

        /// <summary>
        /// Callback for the repeating status poll; a wrong operation type or a failed result is
        /// logged and leaves every property unchanged.
        /// </summary>
        private void StatusCallback(Operation operation)
        {
            RequestSystemStatusOperation rssOp = operation as RequestSystemStatusOperation;
            if (rssOp == null)
            {
                Logger.Error("Expected {0}, got {1}", typeof(RequestSystemStatusOperation).ToString(), operation.GetType().ToString());
                return;
            }
            if (!rssOp.Result)
            {
                Logger.Error("Request System Status Operation failed.");
                return;
            }

            Logger.Debug("SkyNodeViewModel.StatusCallback: SignalStrength is: " + rssOp.SatComSignalStrength.ToString());
            OpMode = rssOp.OpMode;
            GpsStatus = rssOp.GpsStatus;
            SatComStatus = rssOp.SatComStatus;
            SatComSignalStrength = rssOp.SatComSignalStrength;
            SatComVolume = rssOp.SatComVolume;
            // Only the IO channels registered for this model are updated, so rssOp.IOStatus must
            // hold an entry for each of those keys.
            foreach (RequestSystemStatusOperation.IO io in ioStatus.Keys)
            {
                ioStatus[io].State = rssOp.IOStatus[io];
            }
        }

        /// <summary>
        /// Callback for the repeating GPS poll.
        /// </summary>
        private void GPSDataCallback(Operation operation)
        {
            RequestGPSDataOperation gpsOp = operation as RequestGPSDataOperation;
            if(gpsOp == null)
            {
                Logger.Error("Expected {0}, got {1}", typeof(RequestGPSDataOperation).ToString(), operation.GetType().ToString());
                return;
            }
            if(!gpsOp.Result)
            {
                Logger.Error("Request GPS Data Operation failed.");
                // fall-through here, since we still want to store the time and data
            }

            // Time and position are copied even when Result is false, so after a failed request
            // the UI shows whatever the operation holds.
            GpsTime = gpsOp.GpsTime;
            GpsData = gpsOp.GpsData;
        }

        /// <summary>
        /// Clears FeedbackMessage and queues a phonebook read; the CSV file is written later, from
        /// the completion callback, not before this method returns.
        /// </summary>
        public void DownloadPhonebook(string filePath)
        {
            FeedbackMessage = "";
            Operation.OperationCompletedCallback callback = (Operation operation) =>
            {

                ReadPhonebookOperation op = operation as ReadPhonebookOperation;

                // A null or failed operation sets ErrorMessage and writes no file.
                if(op == null || !op.Result)
                {
                    ErrorMessage = "Failed to read SkyNode phonebook";
                    return;
                }

                // Only a FormatException from building or writing the phonebook becomes
                // ErrorMessage; other exceptions are not caught here.
                try
                {
                    Phonebook pb = new Phonebook(op.EntriesRead);
                    pb.WriteToCSV(filePath);

                }
                catch(FormatException e)
                {
                    ErrorMessage = "Could not download the phone book.\n" + e.Message;
                    return;
                }
                // This line runs only when the phonebook was written.
                FeedbackMessage = "Phonebook successfully written to " + Path.GetFileName(filePath);
            };

            CurrentSkyNodeConnectionManager.QueuePhonebookRead(callback);

        }
        /// <summary>
        /// Parses the CSV before anything is queued, so a malformed file sets ErrorMessage and
        /// nothing is sent to the device.
        /// </summary>
        public void UploadPhonebook(string filePath)
        {

            FeedbackMessage = "";
            try
            {
                Phonebook pb = Phonebook.ReadFromCSV(filePath);
                CurrentSkyNodeConnectionManager.QueuePhonebookWrite(pb.EntryList, UploadPhonebookCallback);
            }catch(FormatException e)
            {
                ErrorMessage = "Could not upload the phone book.\n" + e.Message;
            }
        }
        private void UploadPhonebookCallback(Operation operation)
        {
            // Reports the outcome of the queued phonebook write through ErrorMessage or
            // FeedbackMessage.
            WritePhonebookOperation op = operation as WritePhonebookOperation;
            if (op == null || !op.Result)
            {
                ErrorMessage = "Failed to upload phonebook.";
                return;
            }
            
            FeedbackMessage = "Phonebook uploaded successfully.";
        }

        /// <summary>
        /// GetFirmwareFile reports open and parse problems itself and returns null; otherwise the
        /// parsed file is queued with a progress callback.
        /// </summary>
        public override void UpdateFirmware()
        {
            FeedbackMessage = "";
            try
            {
                FirmwareFileHandler ffh = GetFirmwareFile(FirmwareFilePath);

                if (ffh == null) { return; }

                CurrentSkyNodeConnectionManager.QueueFirmwareUpdate(ffh, FirmwareUpdateProgressChangedCallback);
            }
            catch (FileNotFoundException fnfe)
            {
                //FileNotFound error
                Logger.ErrorEx("Exception thrown in UpdateFirmare()", fnfe);
                FeedbackMessage = "File Not Found: " + FirmwareFilePath;
            }
            catch (InvalidDataException ide)
            {
                Logger.ErrorEx("Exception thrown in UpdateFirmare()", ide);
                FeedbackMessage = "File Error: " + ide.Message;
            }
        }
        /// <summary>
        /// The update operation calls this with its current state, and each call copies the
        /// in-progress flag, the operation's user text and the write progress into the bound
        /// properties.
        /// </summary>
        private void FirmwareUpdateProgressChangedCallback(Operation operation)
        {
            FirmwareUpdateOperation firmUpdateOp = operation as FirmwareUpdateOperation;
            if (firmUpdateOp == null)
            {
                Logger.Error("Expected {0}, got {1}",
                    typeof(FirmwareUpdateOperation).ToString(),
                    operation.GetType().ToString());
                return;
            }

            FirmwareUpdateInProgress = firmUpdateOp.FirmwareUpdateInProgress;

            FeedbackMessage = firmUpdateOp.UserFeedback;
            Progress = firmUpdateOp.WriteProgress;
        }

        /// <summary>
        /// Builds a FirmwareFileHandler only to see whether it throws. A bad checksum is a Warning,
        /// the other known parse messages and FormatException are Errors, and any other
        /// InvalidDataException gives an Error quoting its message.
        /// </summary>
        public override DeviceViewModel.FileValid ValidateFirmwareFile(out string message)
        {
            string regExPattern;

            try
            {
                FirmwareFileHandler ffh = new FirmwareFileHandler(FirmwareFilePath);
            }
            catch (InvalidDataException idex)
            {
                Logger.ErrorEx("Error validating firmware file", idex);
                // Matching uses the exact exception message text, so a message worded any other
                // way falls to the generic branch.
                if (idex.Message == "Bad checksum")
                {
                    // Returning here skips the file-name check, so a file with a bad checksum and
                    // a wrong name reports only the checksum warning.
                    message = CHECKSUM_WARN_STRING;
                    return FileValid.Warning;
                }
                else if (idex.Message == "Invalid file type")
                {
                    message = FILETYPE_ERROR_STRING;
                    return FileValid.Error;
                }
                else if (idex.Message == "Bad file contents")
                {
                    message = CORRUPTED_ERROR_STRING;
                    return FileValid.Error;
                }
                else
                {
                    message = "Error: " + idex.Message + ".";
                    return FileValid.Error;
                }
            }
            catch (FormatException fex)
            {
                Logger.ErrorEx("Error validating firmware file", fex);
                message = FORMAT_ERROR_STRING;
                return FileValid.Error;
            }

            string fileName = Path.GetFileName(FirmwareFilePath);
            
            // The pattern is not anchored and may match anywhere in the name. For an S200,
            // "app_S12345.hex" passes and "S1234.hex" (four digits) fails; other models need G or
            // T followed by five digits, as in "T00012.hex".
            if (ModelNumberShort.Contains("S200"))
            {
                regExPattern = "S[0-9]{5}";
            }
            else
            {
                regExPattern = "[GT][0-9]{5}";
            }
            if (!Regex.Match(fileName, regExPattern).Success)
            {
                // A name mismatch is a Warning rather than an Error, with the model number placed
                // in the text.
                message = String.Format(FILENAME_WARN_STRING, ModelNumberShort);
                return FileValid.Warning;
            }

            message = "File Validation Success.";
            return FileValid.Success;
        }

        /// <summary>
        /// When the file cannot be opened or parsed, this sets FeedbackMessage and returns null, so
        /// callers check for null instead of catching. An ArgumentException is reported as no file
        /// selected.
        /// </summary>
        public FirmwareFileHandler GetFirmwareFile(string path)
        {
            FirmwareFileHandler ffh = null;
            try
            {
                ffh = new FirmwareFileHandler(path);
            }
            catch (InvalidDataException idex)
            {
                FeedbackMessage = string.Format("Problem opening file {0}: {1}.",path, idex.Message);
                return null;
            }
            catch (IOException iox)
            {
                FeedbackMessage = string.Format("Problem opening file {0}: {1}.", path, iox.Message);
                return null;
            }
            catch (ArgumentException)
            {
                FeedbackMessage = string.Format("Please select a firmware file.");
                return null;
            }
            return ffh;
        }
        #endregion
        #region SBD and Messaging
        /// <summary>
        /// Holds the CRCs of accepted incoming messages. Nothing here removes entries, so a CRC
        /// accepted once suppresses any later message with the same CRC for the life of this view
        /// model.
        /// </summary>
        private List<int> receivedMessgeCRCs = new List<int>();

        private int messageCheckInterval = 30000;
        private int messageCheckBackgroundModeInterval = 10000;

        /// <summary>
        /// Like the other intervals, this is read only when SetupRepeatingOperations runs.
        /// </summary>
        public int MessageCheckInterval
        {
            get { return messageCheckInterval; }
            set { messageCheckInterval = value; }
        }

        /// <summary>
        /// Callback for the inbox poll. It reads only the count; message content is added to
        /// Messages only by ReceivedNewMessageNotificationHandler.
        /// </summary>
        private void NewMessageCallback(Operation operation)
        {
            QueryForNewMessagesOperation op = operation as QueryForNewMessagesOperation;
            if(op == null)
            {
                Logger.Error("Expected {0}, got {1}",
                    typeof(QueryForNewMessagesOperation).ToString(),
                    operation.GetType().ToString());
                return;
            }
            // The count is updated whenever it changes, including back to 0.
            int msgCount = op.InboxCount;
            if (msgCount > 0)
            {
                Logger.Info("Found {0} new messages.", msgCount);
            }

            // For example, successive counts of 2, 2 and 0 raise the change twice, once for 2 and
            // once for 0.
            if(msgCount != unreadMessagesCount)
            {
                unreadMessagesCount = msgCount;
                NotifyPropertyChanged("UnreadMessagesCount");
            }
        }

        /// <summary>
        /// Turns an incoming-message notification into an "MT" message; notifications that fail the
        /// CRC or repeat an accepted CRC are ignored.
        /// </summary>
        protected void ReceivedNewMessageNotificationHandler(Notification notification)
        {
            NewMessageNotification msgNote = notification as NewMessageNotification;
            if (msgNote == null)
            {
                Logger.Warn("Expected {0}, got {1}",
                    typeof(NewMessageNotification).ToString(),
                    notification.GetType().ToString());
                return;
            }
            if (msgNote.CRCPassed && !receivedMessgeCRCs.Contains(msgNote.CRC))
            {
                SBDMessage newSBD = new SBDMessage(msgNote.Message, SBDMessage.Options.display,
                    DeviceConstants.SBDExtraInfo.Timestamp_Location,
                    null, "MT", SBDMessage.PeripheralType.MessengerUncompressed);
                // Without a valid timestamp, the message keeps whatever time the SBDMessage
                // constructor gave it.
                if (msgNote.timetampValid)
                {
                    newSBD.Time = msgNote.Timestamp;
                }
                AddNewMessage(newSBD);  // Call the derived class to deal with this new message
                receivedMessgeCRCs.Add(msgNote.CRC);
            }
        }
      
        /// <summary>
        /// Adds the message to Messages as Pending straight away, then queues it on a long-running
        /// task that is not awaited, so the caller returns before the device has been asked to send
        /// it.
        /// </summary>
        public void SendNewMessage(string newMessage, SBDMessage.Options options = SBDMessage.Options.display, string emailAddress = null)
        {
            SBDMessage newSBD = new SBDMessage(newMessage, options, DeviceConstants.SBDExtraInfo.Timestamp, emailAddress, "MO");
            newSBD.Status = SBDMessage.StatusCode.Pending;
            AddNewMessage(newSBD);

            Task SBDQueTask = Task.Factory.StartNew(() => { QueueNewMessage(newSBD); }, TaskCreationOptions.LongRunning);

        }

        // This method should be overriden by derived class that has the Messages collection
        protected virtual void AddNewMessage(SBDMessage newSBD)
        {
            // Add the message to the collection of messages in the UI.
            Messages.Add(newSBD);
        }

        /// <summary>
        /// Blocks its worker thread until the queueing Task completes; with no manager, nothing is
        /// queued and the message stays Pending.
        /// </summary>
        private void QueueNewMessage(SBDMessage newSBD)
        {
            // build the Transmit operation
            if (CurrentSkyNodeConnectionManager != null)
            {
                CurrentSkyNodeConnectionManager.QueueSBDOperation(newSBD, BuildSBDCallback(newSBD)).Wait();
            }
        }

        /// <summary>
        /// Returns a callback bound to one message, so the outcome of its IssueSBD request lands on
        /// that SBDMessage. No response makes it Unknown and a full queue makes it Failed;
        /// otherwise the device MessageID is stored and the status stays Pending.
        /// </summary>
        protected Operation.OperationCompletedCallback BuildSBDCallback(SBDMessage newSBD)
        {
            return (operation) =>
            {
                IssueSBDOperation issueOp = (IssueSBDOperation)operation;
                if (!issueOp.Result) 
                {
                    // something bad happened
                    Logger.Warn("No IssueSBDResponse received.");
                    newSBD.Status = SBDMessage.StatusCode.Unknown;
                    return;
                }
                else if (issueOp.MessageStatus == "Message queue full, message not stored.")
                {
                    // something bad happened
                    newSBD.Status = SBDMessage.StatusCode.Failed;
                    Logger.Warn("Message ID {0} could not be sent. {1}", issueOp.MessageID, issueOp.MessageStatus);
                    return;
                }

                // A success without an ID leaves the message Pending with no MessageID, so neither
                // the transmit-complete handler nor CheckUnknownMessages can match it.
                if (issueOp.MessageID != null)
                {
                    newSBD.MessageID = issueOp.MessageID;
                    Logger.Info("Message ID {0} was queued to be sent", issueOp.MessageID);
                }

            };
        }

        /// <summary>
        /// Notifications of the wrong type are logged and ignored.
        /// </summary>
        protected void MessageTransmitCompleteNotificationHandler(Notification notification)
        {
            MessageTransmitCompleteNotification mtcNote = notification as MessageTransmitCompleteNotification;
            if (mtcNote == null)
            {
                Logger.Warn("Expected {0}, got {1}",
                    typeof(MessageTransmitCompleteNotification).ToString(),
                    notification.GetType().ToString());
                return;
            }


            // Matches outgoing messages by MessageID, stamps the local send time and marks them
            // Sent.
            if (Messages != null)
            {
                // Incoming MT messages and outgoing ones without an ID are skipped; every MO entry
                // with the matching ID is updated, not only the first.
                foreach (SBDMessage msg in Messages)
                {
                    if (msg.Direction == "MO")
                    {
                        if (msg.MessageID.HasValue)
                        {
                            if ((int?)msg.MessageID == mtcNote.MessageID)
                            {
                                // The time becomes the local clock when the notification is
                                // handled, replacing the timestamp set when the message was
                                // created.
                                msg.Time = DateTime.Now;
                                msg.Status = SBDMessage.StatusCode.Sent;
                                Logger.Info("Message ID {0} successfully sent at {1}: {2}", mtcNote.MessageID, msg.Time?.ToShortTimeString(), msg.Text);
                            }
                        }
                    }
                }
            }
                
        }

        /// <summary>
        /// Queues a QueryMessageStatusOperation for each Unknown message that has a MessageID, then
        /// pumps the queue once; Unknown messages without an ID stay Unknown.
        /// </summary>
        private void CheckUnknownMessages()
        {
            foreach( SBDMessage message in Messages)
            {
                if (message.Status == SBDMessage.StatusCode.Unknown)
                {
                    if (message.MessageID != null)
                    {
                        CurrentSkyNodeConnectionManager?.QueueOperation(new QueryMessageStatusOperation(message.MessageID.Value, 
                            operation => {
                                var processOp = operation as QueryMessageStatusOperation;
                                var replyMessage = processOp.MessageStatus;
                                // "Queued" gives Pending, while "deleted from queue" or
                                // "successfully transmitted" gives Sent; any other reply leaves
                                // the message Unknown.
                                if(replyMessage == "Message is queued for transmission")
                                {                                    
                                    message.Status = SBDMessage.StatusCode.Pending;
                                }
                                else if( replyMessage == "Message deleted from queue" || replyMessage == "Message was successfully transmitted")
                                {
                                    message.Status = SBDMessage.StatusCode.Sent;
                                }
                                else
                                {
                                    // this can happen if responses throttled
                                    message.Status = SBDMessage.StatusCode.Unknown;
                                }
                            }));                    
                    }
                }
            }           
            CurrentSkyNodeConnectionManager?.PumpQueues();
        }

        /// <summary>
        /// Builds the payloads and wraps each one in an SBD message with a single shared timestamp.
        /// Each message is sent as SendNewMessage sends its own: shown as Pending in Messages and
        /// queued, one after the other so the payloads keep their order.
        /// </summary>
        public async void SendFormData(FormMessageTemplate template, Dictionary<int, object> data, UInt16 peripheralID)
        {
            // One UTC timestamp goes into both the payload headers and every SBDMessage, so all
            // parts of one form share it.
            DateTime timestamp = DateTime.UtcNow;

            // Turn the data into a list of byte arrays...
            List<byte[]> payloads = BuildFormMessagePayloads(template, data, peripheralID, timestamp);

            // ...and wrap each payload in an SBD message
            List<SBDMessage> sbdMessages = new List<SBDMessage>();
            foreach (byte[] payload in payloads)
            {
                SBDMessage sbdMessage = new SBDMessage(payload, SBDMessage.PayloadType.form, SBDMessage.Options.display, DeviceConstants.SBDExtraInfo.None, SBDMessage.PeripheralType.Unassigned, "MO", timestamp);
                sbdMessages.Add(sbdMessage);

                // Debugging logging
                String hexRepresentation = BitConverter.ToString(sbdMessage.messageBytes).Replace("-", "");
                Logger.Debug("Form Message SBD created: " + hexRepresentation);

                sbdMessage.Status = SBDMessage.StatusCode.Pending;
                AddNewMessage(sbdMessage);
                // Awaiting here means the next payload is added and queued only after the previous
                // QueueSBDOperation task has finished, so the parts appear in Messages one at a
                // time.
                await Task.Factory.StartNew(() => { QueueNewMessage(sbdMessage); }, TaskCreationOptions.LongRunning);
            }
        }

        /// <summary>
        /// Each payload begins with the same header: template ID, revision number, the 2-byte
        /// peripheral ID and the Unix timestamp. Each of these is reversed from BitConverter order,
        /// which on a little-endian machine puts the most significant byte first. Each field then
        /// follows as one header byte and its value bytes.
        /// </summary>
        protected List<byte[]> BuildFormMessagePayloads(FormMessageTemplate template, Dictionary<int, object> data, UInt16 peripheralId, DateTime peripheralTime)
        {
            var payloads = new List<byte[]>();

            var sbdHeaderBytes = new List<byte>();

            var templateIdBytes = BitConverter.GetBytes(template.Id.Value).Reverse().ToArray();
            var templateRevisionBytes = BitConverter.GetBytes(template.CurrentRevision.RevisionNumber).Reverse().ToArray();
            var peripheralIdBytes = BitConverter.GetBytes(peripheralId).Reverse().ToArray();
            var peripheralTimeBytes = BitConverter.GetBytes(DateUtil.DateTimeToUnixTimeStamp(peripheralTime)).Reverse().ToArray();

            sbdHeaderBytes.AddRange(templateIdBytes);
            sbdHeaderBytes.AddRange(templateRevisionBytes);
            sbdHeaderBytes.AddRange(peripheralIdBytes);
            sbdHeaderBytes.AddRange(peripheralTimeBytes);

            var currentPayloadBytes = new List<byte>();
            for (int i = 0; i < template.CurrentRevision.Fields.Count; i++)
            {
                var field = template.CurrentRevision.Fields[i];
                // data must have an entry for every field's IndexNumber, because the Dictionary
                // indexer throws KeyNotFoundException otherwise; extra entries in data are
                // ignored.
                var fieldData = data[field.IndexNumber];

                var thisFieldValueBytes = FormMessageSBDHelpers.GetFieldByteValue(field, fieldData);

                // The first field always opens a payload with the header and is not checked
                // against the limit. A later field that would overflow closes the payload: with
                // 490 bytes so far and a 15-byte value, 490 + 1 + 15 = 506 > 500, so the field
                // goes into a new payload after the header.
                if (currentPayloadBytes.Count == 0)
                {
                    currentPayloadBytes.AddRange(sbdHeaderBytes);
                }
                else if (currentPayloadBytes.Count + 1 + (thisFieldValueBytes?.Length ?? 0) > MAX_FORM_MESSAGE_PAYLOAD_BYTES)
                {
                    payloads.Add(currentPayloadBytes.ToArray());
                    
                    currentPayloadBytes = new List<byte>();
                    currentPayloadBytes.AddRange(sbdHeaderBytes);
                }

                // The field index goes into the header byte, and a null value sets the top bit and
                // writes no value bytes; for example, index 3 with null data gives 0x83.
                var fieldHeaderByte = (byte)field.IndexNumber;
                if (thisFieldValueBytes == null)
                {
                    // Null bit
                    fieldHeaderByte |= 0x80;
                }
                currentPayloadBytes.Add(fieldHeaderByte);

                if (thisFieldValueBytes != null)
                {
                    currentPayloadBytes.AddRange(thisFieldValueBytes);
                }
            }
            // Add whatever we have left
            payloads.Add(currentPayloadBytes.ToArray());

            // The last partial payload is always added, so with no fields the result is a single
            // empty array with no header.
            return payloads;
        }
        #endregion

        /// <summary>
        /// Stays true from the start of SendEventMessage until the command callback runs; because
        /// this auto-property raises nothing itself, its changes are notified by hand.
        /// </summary>
        public bool SendingEventMessage 
        {
            get; 
            set;
        }

        /// <summary>
        /// toggleEmergency ends emergency mode when OpMode currently reports it and starts it
        /// otherwise, and the two event flags are passed through unchanged. The command is queued
        /// and the queue pumped at once.
        /// </summary>
        public async void SendEventMessage(Boolean toggleEmergency = false, Boolean sendEvent1On = false, Boolean sendEvent2On = false)
        {
            SendingEventMessage = true;
            NotifyPropertyChanged("SendingEventMessage");

            // Waits 300 ms after SendingEventMessage is raised; OpMode is read only after this
            // wait.
            await Task.Delay(300);

            Boolean startEmergency = false;
            Boolean endEmergency = false;
            
            // Turning on Emergency Mode?
            if(toggleEmergency)
            {
                // With toggleEmergency true, an OpMode of "Emergency Operating Mode." gives
                // endEmergency and any other OpMode, including null, gives startEmergency; with
                // toggleEmergency false, neither flag is set.
                if (OpMode != null && OpMode == "Emergency Operating Mode.")
                {
                    endEmergency = true;
                }
                else
                {
                    startEmergency = true;
                }
            }

            Operation.OperationCompletedCallback callback = op =>
            {
                SendingEventMessage = false;
                NotifyPropertyChanged("SendingEventMessage");

                // The flag is cleared whatever the outcome, and OpMode changes only when the reply
                // carries one.
                var requestToPerformCommandOp = op as RequestToPerformCommandOperation;
                if (requestToPerformCommandOp?.OpMode != null)
                {
                    OpMode = requestToPerformCommandOp.OpMode;
                }
            };

            RequestToPerformCommandOperation rtpcOp = new RequestToPerformCommandOperation(
                    startEmergency, endEmergency,
                    sendEvent1On, false, sendEvent2On, false,
                    false, false, callback);

            CurrentSkyNodeConnectionManager.QueueOperation(rtpcOp);
            CurrentSkyNodeConnectionManager.PumpQueues();
        }

        #region Background Log
        /// <summary>
        /// Reads ten consecutive 204-byte records from EEPROM0 starting at 0x1800, at addresses
        /// 0x1800, 0x18CC and so on up to 0x1F2C, 2040 bytes in all. The caller's callback receives
        /// the read operation. The operation is only queued; there is no PumpQueues call here.
        /// </summary>
        public void ReadBackgroundLog(Operation.OperationCompletedCallback callback)
        {
            List<int> addresses = new List<int>();
            List<int> sizes = new List<int>();
            int address = 0x1800; // first record
            int size = 204;
            for (int i = 0; i < 10; i++)
            {
                addresses.Add(address);
                sizes.Add(size);
                address += size;
            }
            var op = new ReadEEPROMOperation(DeviceConstants.EEPROM.EEPROM0, addresses, sizes, callback);
            CurrentSkyNodeConnectionManager.QueueOperation(op);
        }

        #endregion //Background Log
    }
}
