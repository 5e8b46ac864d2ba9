using Calvarex.UI.ViewModels;
using Calvarex.ObdeNo.WinClient.Controllers;

namespace Calvarex.ObdeNo.WinClient.ViewModels
{
    /// <summary>
    /// Backs the settings page: the edited values of the service's settings and the local hotspot.
    /// </summary>
    public class SettingsVM : ViewModelBase
    {
        private string mWSPassword;
        private bool mTestServerEnabled;
        private string mBaseStationName;
        private string mBackupPath;
        private readonly LocalHotspot mLocalHotspot = new LocalHotspot();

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
