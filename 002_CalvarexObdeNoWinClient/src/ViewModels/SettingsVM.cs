/*
 * Holds editable copies of the service's settings for the settings page. The constructor
 * subscribes to ControlInterface's ServiceSettings event. Each event keeps the delivered settings
 * object and copies its five values into the bound properties. Save writes the edited values back
 * into that same object and sends it with UpdateServiceSettings, so it needs at least one event to
 * have arrived first. The hotspot object is created once and exposed as it is.
 */
using Calvarex.UI.ViewModels;
using Calvarex.ObdeNo.WinClient.Controllers;
using Calvarex.ObdeNo.WinClient.Service;
using Calvarex.ObdeNo.Win.Settings;

namespace Calvarex.ObdeNo.WinClient.ViewModels
{
    /// <summary>
    /// Backs the settings page: the edited values of the service's settings and the local hotspot.
    /// The values are filled from the settings the service sends and saved back into them.
    /// </summary>
    public class SettingsVM : ViewModelBase
    {
        /// <summary>
        /// This is the instance last received from the service. Save writes into it and sends it
        /// back, so any fields the page does not edit keep the values the service sent.
        /// </summary>
        private BaseStationSettings mSettings;
        private string mUsername;
        private string mWSPassword;
        private bool mTestServerEnabled;
        private string mBaseStationName;
        private string mBackupPath;
        private readonly LocalHotspot mLocalHotspot = new LocalHotspot();

        public SettingsVM()
        {
            // Until the service raises ServiceSettings, the edited values stay at their defaults:
            // null strings and false.
            ControlInterface.Instance.ServiceSettings += Instance_ServiceSettings;
        }

        void Instance_ServiceSettings(object sender, ServiceSettingsEventArgs eventArgs)
        {
            mSettings = eventArgs.Settings;
            // Each value goes through its property setter so bindings refresh. A new event
            // overwrites any edits that have not been saved.
            UsernameModified = mSettings.Username;
            WSPasswordModified = mSettings.Password;
            TestServerEnabledModified = mSettings.TestServerEnabled;
            BaseStationNameModified = mSettings.BaseStationName;
            BackupPathModified = mSettings.BackupPath;
        }

        /// <summary>Sends the edited values back in the settings the service sent.</summary>
        public void Save()
        {
            mSettings.Username = mUsername;
            mSettings.Password = mWSPassword;
            mSettings.TestServerEnabled = mTestServerEnabled;
            mSettings.BaseStationName = mBaseStationName;
            mSettings.BackupPath = mBackupPath;
            ControlInterface.Instance.UpdateServiceSettings(mSettings);
        }

        public string UsernameModified
        {
            get { return mUsername; }
            set
            {
                mUsername = value;
                // The string must match the property's name exactly, or bound controls do not
                // refresh.
                NotifyPropertyChanged("UsernameModified");
            }
        }

        public string WSPasswordModified
        {
            get { return mWSPassword; }
            set
            {
                mWSPassword = value;
                NotifyPropertyChanged("WSPasswordModified");
            }
        }

        public bool TestServerEnabledModified
        {
            get { return mTestServerEnabled; }
            set
            {
                mTestServerEnabled = value;
                NotifyPropertyChanged("TestServerEnabledModified");
            }
        }

        public string BaseStationNameModified
        {
            get { return mBaseStationName; }
            set
            {
                mBaseStationName = value;
                NotifyPropertyChanged("BaseStationNameModified");
            }
        }

        public string BackupPathModified
        {
            get { return mBackupPath; }
            set
            {
                mBackupPath = value;
                NotifyPropertyChanged("BackupPathModified");
            }
        }

        public LocalHotspot LocalHotspot
        {
            get { return mLocalHotspot; }
        }
    }
}
