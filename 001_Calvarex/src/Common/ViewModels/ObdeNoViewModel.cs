using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using 
Calvarex.Common.DeviceAPI;
using Calvarex.Common.ObdeNo;
using Calvarex.Common.Utilities;
using Calvarex.Common.LFA;

namespace Calvarex.Common.ViewModels
{
    /// <summary>
    /// The view model will provide interactions for the window.
    /// </summary>
    public class ObdeNoViewModel : DeviceViewModel
    {
        public string ModelNumberShort
        {
            get
            {
                return "ION100";
            }
        }

        private string mod;
        public string Mod
        {
            get
            {
                return mod;
            }
            private set
            {
                mod = value;
                NotifyPropertyChanged("Mod");
            }
        }

        #region ObdeNoConnectionManager Properties
        /// <summary>
        /// The hardware feature list from the ION node.
        /// </summary>
        List<string> hardwareFeatureList;
        private List<string> HardwareFeatureList
        {
            get
            {
                return hardwareFeatureList;
            }
            set
            {
                hardwareFeatureList = value;
                NotifyPropertyChanged("HardwareFeatureString");
            }
        }

        /// <summary>
        /// Hardware Feature list formatted as a string for UI binding.
        /// </summary>
        public string HardwareFeatureString
        {
            get
            {
                if(hardwareFeatureList != null)
                {
                    // For example, Mod "MOD A" with features ["X","Y"] gives "MOD A; X, Y";
                    // without a list only Mod is shown.
                    return this.Mod + "; " + string.Join(", ", hardwareFeatureList);
                }
                return this.Mod;
            }
        }
        bool configUpdateInProgress;
        /// <summary>
        /// true if the config is being processed when selecting a new configuration.
        /// </summary>
        public bool ConfigUpdateInProgress
        {
            get
            {
                return configUpdateInProgress;
            }
            private set
            {
                configUpdateInProgress = value;
                NotifyPropertyChanged("ConfigUpdateInProgress");
            }
        }

        string configID;
        /// <summary>
        /// The ID number for the current config.
        /// </summary>
        public string ConfigID
        {
            get
            {
                return configID;
            }
            private set
            {
                configID = value;
                NotifyPropertyChanged("ConfigID");
            }
        }

        uint svnRevision;
        /// <summary>
        /// The svn revision of the currently installed firmware.
        /// </summary>
        public uint SvnRevision
        {
            get
            {
                return svnRevision;
            }
            private set
            {
                svnRevision = value;
                NotifyPropertyChanged("SvnRevision");
            }
        }

        string macAddress;
        /// <summary>
        /// MAC address for the ION Node.
        /// </summary>
        public string MacAddress
        {
            get
            {
                return macAddress;
            }
            private set
            {
                macAddress = value;
                NotifyPropertyChanged("MacAddress");
            }
        }
        #endregion

        #region File Upload for Config
        public string ConfigFilePath
        {
            get
            {
                return configFilePath;
            }
            set
            {
                configFilePath = value;
                NotifyPropertyChanged("ConfigFilePath");
            }
        }
        string configFilePath;
        #endregion

        /// <summary>
        /// Default constructor - connection will be provided later.
        /// </summary>
        /// <param name="connectionName"></param>
        public ObdeNoViewModel(string connectionName)
                            : base(connectionName)
        {
        }

        #region Device Interations
        public override void SetConnectionManager(ConnectionManager model)
        {
            if (!(model is ObdeNoConnectionManager))
            {
                throw new ArgumentException("Model must be of type ObdeNoConnectionManager", "model");
            }
            base.SetConnectionManager(model);
            // Added after base setup, so the ObdeNo handler runs after the base handler for each
            // change.
            model.PropertyChanged += new PropertyChangedEventHandler(ObdeNo_PropertyChangedEventHandler);

            // trigger the bindings
            this.ConfigID = ((ObdeNoConnectionManager)this.DeviceConnectionManager).ConfigID;
            this.SvnRevision = ((ObdeNoConnectionManager)this.DeviceConnectionManager).SvnRevision;
            this.MacAddress = ((ObdeNoConnectionManager)this.DeviceConnectionManager).MacAddress;
            this.HardwareFeatureList = ((ObdeNoConnectionManager)this.DeviceConnectionManager).HardwareFeatureList;
            this.Mod = ((ObdeNoConnectionManager)this.DeviceConnectionManager).Mod;
        }
        #endregion
        #region Device Properties
        /// <summary>
        /// Allows reactions from device properties that we added to the ObdeNoConnectionManager.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void ObdeNo_PropertyChangedEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ConfigUpdateInProgress")
            {
                this.ConfigUpdateInProgress = ((ObdeNoConnectionManager)this.DeviceConnectionManager).ConfigUpdateInProgress;
            }
            if (e.PropertyName == "ConfigID")
            {
                this.ConfigID = ((ObdeNoConnectionManager)this.DeviceConnectionManager).ConfigID;
            }
            if (e.PropertyName == "SvnRevision")
            {
                this.SvnRevision = ((ObdeNoConnectionManager)this.DeviceConnectionManager).SvnRevision;
            }
            if (e.PropertyName == "MacAddress")
            {
                this.MacAddress = ((ObdeNoConnectionManager)this.DeviceConnectionManager).MacAddress;
            }
            if (e.PropertyName == "HardwareFeatureList")
            {
                this.HardwareFeatureList = ((ObdeNoConnectionManager)this.DeviceConnectionManager).HardwareFeatureList;
            }
            if (e.PropertyName == "Mod")
            {
                this.Mod = ((ObdeNoConnectionManager)this.DeviceConnectionManager).Mod;
            }
        }
        #endregion

        #region File Upload
        private void FileUploadProgressChanged(Operation operation)
        {
            UploadFileOperation fileOp = operation as UploadFileOperation;
            if (fileOp == null)
                return; // skip if this is not a file upload operation.

            // Copies one progress snapshot from the upload operation to the bound properties on
            // every progress callback.
            FirmwareUpdateInProgress = fileOp.FirmwareUpdateInProgress;
            ConfigUpdateInProgress = fileOp.ConfigUpdateInProgress;
            FeedbackMessage = fileOp.UserFeedback;
            Progress = fileOp.WriteProgress;
        }
        public override void UpdateFirmware()
        {
            try
            {
                byte[] payload = System.IO.File.ReadAllBytes(this.FirmwareFilePath);
                DeviceFile deviceFile = new DeviceFile(FirmwareFilePath, payload, DeviceFile.FileType.Firmware);
                // Upload is queued only for an ObdeNo manager; otherwise nothing happens and no
                // message is shown.
                if (this.DeviceConnectionManager is ObdeNoConnectionManager)
                {
                    ((ObdeNoConnectionManager)this.DeviceConnectionManager).QueueFileUpload(deviceFile, FileUploadProgressChanged);
                }
            }
            catch (FileNotFoundException e)
            {
                ErrorMessage = "File Not Found: " + e.FileName;
            }
        }

        public override FileValid ValidateFirmwareFile(out string message)
        {

            //Preconditions
            if (String.IsNullOrEmpty(this.FirmwareFilePath))
            {
                message = "Please select a firmware file.";
                return FileValid.Error;
            }
            string filename = System.IO.Path.GetFileName(FirmwareFilePath);
            if (!DeviceFile.ValidFirmwareFilename(filename))
            {
                message = "Error: File name " + filename + " is not valid. Only files with the *.bin file extension can be uploaded to the " + this.DeviceType.ToString() + ".";
                return FileValid.Error;
            }

            // Spaces are removed so "MOD A" compares equal to the "MODA" taken from a file name.
            string currentFirmwareMod = Mod.Replace(" ", string.Empty); //return just huw or mod e. 

			//Firmware Warning
			const string r1 = "(MOD[A-Z])"; //Just matching the mod portion of Mod A-E or HUW
						
            // Only a file name containing "MOD" plus one capital letter is checked. Names without
            // it pass with no warning.
            Match match2 = Regex.Match(filename, r1);
			if (match2.Success)
			{
				string FileMod = match2.Groups[1].Value;

				// A mismatch is a warning, not an error, so the caller can still go ahead.
				if (FileMod != currentFirmwareMod)
				{
					message = string.Format("\uE117 Warning: This {0} is a {1}, but this firmware file is intended for a {2}.", this.DeviceType.ToString(), currentFirmwareMod, FileMod);
					return FileValid.Warning;
				}
			}
            
            //No Errors or Warnings - good to go
            message = "File Validation Success.";
            return FileValid.Success;
        }

        #endregion

        #region File Upload for Config
        /// <summary>
        /// Tell the connection manager to update the config file.
        /// </summary>
        public void UpdateConfig()
        {
            FeedbackMessage = "";
            if (ConfigFilePath == null)
            {
                FeedbackMessage = "Please select a file.";
                return;
            }
            // go ahead and update the config - this will happen async, and the view model will handle triggering API notifications
            try
            {
                byte[] payload = File.ReadAllBytes(ConfigFilePath);
                DeviceFile deviceFile = new DeviceFile(ConfigFilePath, payload, DeviceFile.FileType.Config);
                // Config upload is queued only when the manager is an LFAConnectionManager.
                if (this.DeviceConnectionManager is LFAConnectionManager)
                {
                    ((LFAConnectionManager)this.DeviceConnectionManager).QueueFileUpload(deviceFile, FileUploadProgressChanged);
                }

            }
            catch (FileNotFoundException e)
            {
                Logger.WarnEx("File from dialog not found", e);
                FeedbackMessage = "File was not found:" + e.FileName;
            }
        }      


        public FileValid ValidateConfigFile(out string message)
        {

            //Preconditions
            if (String.IsNullOrEmpty(this.ConfigFilePath))
            {
                message = "Please select a file.";
                return FileValid.Error;
            }
            if (!DeviceFile.ValidConfigFilename(Path.GetFileName(ConfigFilePath)))
            {
                message = "File name is not valid. Only files with *.cfg file extensions can be uploaded to the " + this.DeviceType.ToString() + ".";
                return FileValid.Error;
            }
            
            //Config Warning
			using (var configReader = new StreamReader(new FileStream(ConfigFilePath, FileMode.Open)))
			{
				var header = configReader.ReadLine();
				// Serials up to 4 characters are used whole; longer ones use characters 1 to 4.
				// For example, "A12345" gives "1234". The first line of the config file must
				// contain it.
				var SerialNumEnd = this.DeviceConnectionManager.Serial.Length <= 4 ? this.DeviceConnectionManager.Serial : this.DeviceConnectionManager.Serial.Substring(1, 4);
				// An empty config file has no first line, so it holds no serial either.
				if (header == null || !header.Contains(SerialNumEnd))
				{
					message = "\uE117 Warning: Chosen Config file is not intended for this device. The serial number in the Config file must match the serial number of the ObdeNo, or the configuration will not be applied.";
					return FileValid.Warning;
				}
			}
            //No Errors or Warnings - good to go
            message = "Validation Success.";
            return FileValid.Success;
        }
        #endregion

        // override device unplug to send event
        public override void DisconnectDevice()
        {
            // Listeners are told before the connection closes, so the event still carries the
            // connection object.
            OnDeviceManualDisconnect(DeviceConnectionManager.Connection);
            base.DisconnectDevice();
        }
    }
}
