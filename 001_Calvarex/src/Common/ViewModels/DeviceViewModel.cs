/*
 * Base view model that binds a UI to a ConnectionManager. SetConnectionManager stores the manager,
 * subscribes to its property changes and unplug event, and raises bindings for the device
 * information properties, which read straight through to the manager. Operations such as the API
 * test and reset are queued on the manager, and their callbacks turn results into APITestResults
 * entries, FeedbackMessage or ErrorMessage. Derived classes supply firmware validation and update.
 * Most members dereference DeviceConnectionManager, so SetConnectionManager must run before
 * TestDeviceAPI, ResetDevice or DisconnectDevice.
 */
using Calvarex.Common.DeviceAPI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using Calvarex.Common.SkyNode;
using Calvarex.Common.ObdeNo;
using Calvarex.Common.NewSkyNode;

namespace Calvarex.Common.ViewModels
{
    public abstract class DeviceViewModel : ViewModelBase
    {
        #region Device Connection members
        /// <summary>
        /// Backing field for DeviceConnectionManager; null until SetConnectionManager runs.
        /// </summary>
        protected ConnectionManager mDeviceConnectionManager;
        /// <summary>
        /// Set true by the manager's DeviceUnplugged event or by TriggerDeviceUnplugged, and reset
        /// to false whenever a manager is set.
        /// </summary>
        private bool deviceWasUnplugged;
        #endregion
        #region API Test members
        /// <summary>
        /// Created afresh by each TestDeviceAPI call and null before the first call.
        /// </summary>
        private ObservableCollection<string> apiTestResults;

        #endregion
        #region File Upload Properties
        private string firmwareFilePath;
        private bool firmwareUpdateInProgress;
        private string feedbackMessage;

        #endregion 
        private string statusLabel;

        private string errorMessage;
        private int progress;
        /// <summary>
        /// Fixed at construction and exposed read-only through ConnectionName.
        /// </summary>
        protected string connectionName;

        #region Validation
        /// <summary>
        /// Outcome of a file validation check; ValidateFirmwareFile returns one and fills its
        /// message with the text to show.
        /// </summary>
        public enum FileValid
        {
            Error,
            Warning,
            Success
        }
        /// <summary>
        /// Implemented by each device view model; as an out parameter, message is assigned on every
        /// normal return.
        /// </summary>
        public abstract FileValid ValidateFirmwareFile(out string message);
        #endregion

        //constructor
        protected DeviceViewModel(string connectionName)
        {
            this.connectionName = connectionName;
        }

        public abstract void UpdateFirmware();
        #region Device Connection methods

        /// <summary>
        /// Provide the Device Connection object that is used to perform operations on the device. 
		/// </summary>
        /// <param name="model"></param>
        public virtual void SetConnectionManager(ConnectionManager model)
        {
            // A null manager is rejected before any state changes, so the previous manager and
            // unplugged flag stay as they were.
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            // Assigned through the property, so the DeviceConnectionManager change is raised
            // before the handlers below are attached.
            DeviceConnectionManager = model;
			// reset the unplugged flag
			DeviceWasUnplugged = false;

            // listen to the model state changes
            DeviceConnectionManager.PropertyChanged += new PropertyChangedEventHandler(ConnectionManager_PropertyChangedEventHandler);
            // attach to the unplug event
            DeviceConnectionManager.DeviceUnplugged += new ConnectionManager.DeviceUnpluggedEventHandler(ConnectionManager_DeviceUnplugged);

            // Serial, Hardware and Firmware read through to the new manager, so raising them makes
            // bound views fetch its values.
            NotifyPropertyChanged("DeviceWasUnplugged");
            // trigger all the bindings
            NotifyPropertyChanged("Serial");
            NotifyPropertyChanged("Hardware");
            NotifyPropertyChanged("Firmware");
        }

        public virtual ConnectionManager DeviceConnectionManager
        {
            get { return mDeviceConnectionManager; }
            protected set { mDeviceConnectionManager = value; NotifyPropertyChanged("DeviceConnectionManager"); }
        }

        // set the unplugged flag
        private void ConnectionManager_DeviceUnplugged(object sender, EventArgs e)
        {
            // Raised by the manager; the property setter passes the change on to bindings.
            DeviceWasUnplugged = true;
        }

        /// <summary>
        /// Set the flag that the device was unplugged and notify the GUI, used when plugging in the device.
        /// </summary>
        public void TriggerDeviceUnplugged()
        {
            DeviceWasUnplugged = true;
            NotifyPropertyChanged("DeviceWasUnplugged");
        }

        /// <summary>
        /// If true the device was unplugged during a firmware upgade/update - so it is gone.
        /// </summary>
        public bool DeviceWasUnplugged
        {
            get { return deviceWasUnplugged; }
            protected set { deviceWasUnplugged = value; NotifyPropertyChanged("DeviceWasUnplugged"); }
        }

        // react to connection manager property change notifications.
        protected virtual void ConnectionManager_PropertyChangedEventHandler(object sender, PropertyChangedEventArgs e)
        {
            // Only these three names are forwarded, because these properties take their value from
            // the manager; other names are left to overrides.
            if (e.PropertyName == "Serial")
            {
                NotifyPropertyChanged("Serial");
            }

            if (e.PropertyName == "Firmware")
            {
                NotifyPropertyChanged("Firmware");
            }

            if (e.PropertyName == "Hardware")
            {
                NotifyPropertyChanged("Hardware");
            }
        }
        #endregion

        #region API Tester methods

        /// <summary>
        /// List of the response to the API Tests.
        /// </summary>
        public ObservableCollection<string> APITestResults
        {
            get { return apiTestResults; }
        }

        /// <summary>
        /// Perform the API tests.
        /// </summary>
        public void TestDeviceAPI()
        {
            // The collection is replaced rather than cleared; a change is raised so a bound view
            // reads APITestResults again and sees the new one.
            apiTestResults = new ObservableCollection<string>();
            NotifyPropertyChanged("APITestResults");
            // TestCallback runs when the operation completes and appends one line describing its
            // result.
            DeviceConnectionManager.QueueOperation(new GetDeviceInformationOperation(TestCallback));
        }

        /// <summary>
        /// Callback for API Test
        /// </summary>
        /// <param name="operation"></param>
        public void TestCallback(Operation operation)
        {

            // Relies on apiTestResults having been created by TestDeviceAPI; if it was never
            // called, Add throws NullReferenceException.
            if (!operation.Result)
            {
                // Failure text is the operation's full type name followed by " failed."; when an
                // exception is recorded, its type, message and stack trace are appended on new
                // lines.
                string result = operation.GetType()?.ToString() + " failed.";
                if (operation.Exception != null)
                {
                    result = result + "\nFailure due to exception: " + operation.Exception.GetType()?.ToString() + "\n" + operation.Exception.Message + "\n" + operation.Exception.StackTrace;
                }
                apiTestResults.Add(result);
            }
            else
            {
                apiTestResults.Add(operation.GetType()?.ToString() + " success.");
            }
        }
        #endregion

        #region Device Information Fields
        public string Hardware
        {
            // Null while no manager is set, so bindings show nothing until SetConnectionManager
            // raises them.
            get { return DeviceConnectionManager?.Hardware; }
        }

        public string Serial
        {
            get { return DeviceConnectionManager?.Serial; }
        }
        public virtual string DeviceType
        {
            get
            {
                var connectionManager = DeviceConnectionManager;
                // The null-conditional covers the whole chain, so with no manager the result is
                // null rather than an exception; the manager is read once into a local.
                return connectionManager?.DeviceType.ToString();
            }
        }
        public string Firmware
        {
            get { return DeviceConnectionManager?.Firmware; }
        }
        #endregion
        #region File Upload
        public string FirmwareFilePath
        {
            get
            {
                return firmwareFilePath;
            }
            set
            {
                SetField(ref firmwareFilePath, value, "FirmwareFilePath");
            }
        }
        public bool FirmwareUpdateInProgress
        {
            get { return firmwareUpdateInProgress; }
            protected set
            {
                SetField(ref firmwareUpdateInProgress, value, "FirmwareUpdateInProgress");
            }
        }
        public string FeedbackMessage
        {
            get
            {
                return feedbackMessage;
            }
            protected set
            {
                SetField(ref feedbackMessage, value, "FeedbackMessage");
            }
        }
        public string StatusLabel
        {
            get
            {
                return statusLabel;
            }
            protected set
            {
                SetField(ref statusLabel, value, "StatusLabel");
            }
        }

        public string ErrorMessage
        {
            get
            {
                return errorMessage;
            }
            protected set
            {
                SetField(ref errorMessage, value, "ErrorMessage");
            }
        }



        public int Progress
        {
            get
            {
                return progress;
            }
            protected set
            {
                SetField(ref progress, value, "Progress");
            }
        }
        public string ConnectionName
        {
            get
            {
                return connectionName;
            }
        }
        #endregion

        #region Device Disconnect
        /// <summary>
        /// Carries the DeviceConnection being disconnected to DeviceDisconnect handlers.
        /// </summary>
        public class DeviceDisconnectedEventArgs
        {
            public DeviceConnection Connection;
            public DeviceDisconnectedEventArgs(DeviceConnection connection)
            {
                Connection = connection;

            }
        }
        public delegate void DeviceDisconnectedEventHandler(object sender, DeviceDisconnectedEventArgs e);


        public event DeviceDisconnectedEventHandler DeviceDisconnect;
        /// <summary>
        /// Raises DeviceDisconnect only when at least one handler is attached; with none the call
        /// does nothing.
        /// </summary>
        public void OnDeviceManualDisconnect(DeviceConnection connection)
        {
            if (DeviceDisconnect != null)
            {
                DeviceDisconnect(this, new DeviceDisconnectedEventArgs(connection));
            }
        }
        public virtual void DisconnectDevice()
        {
            // Throws NullReferenceException if no manager has been set.
            DeviceConnectionManager.CloseConnection();
        }
        #endregion

        #region Reset Device

        public void ResetDevice()
        {
            try
            {
            // Only NotSupportedException is turned into ErrorMessage; any other exception from
            // queuing reaches the caller. Completion and progress arrive through the two callbacks
            // below.
            DeviceConnectionManager.QueueOperation(new ResetOperation(true, ResetCompleteCallback, ResetProgressChangedCallback));
            }
            catch (NotSupportedException e)
            {
                ErrorMessage = "Could not reset device: " + e.Message;
            }
        }

        public void ResetCompleteCallback(Operation o)
        {
            // Operations of other types are ignored without changing any message.
            if (!(o is ResetOperation))
                return; // this function only processes reset operations

            // Success writes FeedbackMessage and failure writes ErrorMessage, so each outcome
            // leaves the other property's text unchanged.
            if ((o as ResetOperation).Result)
            {
                // Reset success
                FeedbackMessage = "Reset successful";

            }
            else
            {
                ErrorMessage = "Failed to reset device or failed to reconnect to device.";
            }
        }

        public void ResetProgressChangedCallback(Operation o)
        {
            if (!(o is ResetOperation))
                return; // this function only processes reset operations

            // Each progress report replaces FeedbackMessage with the operation's current
            // UserFeedback text.
            FeedbackMessage = (o as ResetOperation).UserFeedback;
        }
        #endregion
    }
}
