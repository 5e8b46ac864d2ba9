/*
 * Code-behind for a device page whose buttons act on the ObdeNoVM held in DataContext. The page
 * switches between a no-selection label and the device controls whenever the DataContext changes.
 * Most handlers cast DataContext to ObdeNoVM and do nothing when it is something else. File
 * handlers first get a path from a dialog, read the whole file, and pass its name and bytes to the
 * view model. Config files are checked against the device serial before upload or queueing, and
 * help buttons open fixed help pages.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Calvarex.ObdeNo.WinClient.ViewModels;
using Microsoft.Win32;
using Calvarex.ObdeNo.DaldaTix;
using Calvarex.UI.Dialogs;
using System.IO;
using Ookii.Dialogs.Wpf;

using ObdeNo.IMUCalibration;
using Calvarex.ObdeNo.WinClient.Service;

namespace Calvarex.ObdeNo.WinClient.Controls
{
    /// <summary>
    /// Interaction logic for ObdeNoPage.xaml
    /// </summary>
    public partial class ObdeNoPage : UserControl
    {
        public ObdeNoPage()
        {
            InitializeComponent();
            // Subscribing here keeps visibility in step with later DataContext changes, while the
            // two lines after it set the starting state for a page created without a view model.
            DataContextChanged += ObdeNoPage_DataContextChanged;
            lblNoneSelected.Visibility = Visibility.Visible;
            gdObdeNoControls.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The node controls show only when the DataContext is an ObdeNoVM; any other value,
        /// including null, shows the no-selection label.
        /// </summary>
        private void ObdeNoPage_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            lblNoneSelected.Visibility = DataContext is ObdeNoVM ? Visibility.Collapsed : Visibility.Visible;
            gdObdeNoControls.Visibility = DataContext is ObdeNoVM ? Visibility.Visible : Visibility.Collapsed;
        }

        bool CheckForTargetEntry(string serial, string filepath)
        {
            // Uses the last four characters of the serial, so a serial shorter than four
            // characters throws; for example, serial "OB-00123" gives "0123".
            string serialNumber = serial.Substring(serial.Length - 4, 4);
            using (var reader = new System.IO.StreamReader(filepath))
            {
                string firstLine = reader.ReadLine();
                // Only the first line of the file is searched, and an empty file makes ReadLine
                // return null, which counts as no match.
                return firstLine != null && firstLine.Contains(serialNumber);
            }
        }

		private void btnDeleteAll_Click(object sender, RoutedEventArgs e)
		{
		    var vm = DataContext as ObdeNoVM;
		    if (vm != null)
		    {
		        var dialog = new OKDialog("Delete All Files from ObdeNo", "Are you sure you want to permanently delete all files from the ObdeNo, this action cannot be undone.", "Delete", "Cancel");
		        // DeleteAllLogs runs only when the confirmation dialog returns true, so closing or
		        // cancelling it leaves the files in place.
		        if (dialog.ShowDialog() == true) vm.DeleteAllLogs();
		    }
		}

        private void btnDownloadAll_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as ObdeNoVM;
            if (vm != null) vm.DownloadAllLogs();
        }

		private void btnGetTraceLogs_Click(object sender, RoutedEventArgs e)
		{
		    var vm = DataContext as ObdeNoVM;
		    if (vm != null)
		    {
		        var folderDialog = new VistaFolderBrowserDialog();
		        // The trace logs go to the chosen folder, and cancelling the folder picker does
		        // nothing.
		        if (folderDialog.ShowDialog() == true) vm.DownloadTraceLogs(folderDialog.SelectedPath);
		    }
		}

        private void btnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as ObdeNoVM;
            if (vm != null) vm.Disconnect();
        }

        private void btnGetReadout_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as ObdeNoVM;
            if (vm != null) vm.GetReadout();
        }

        private void btnReadoutHelp_Click(object sender, RoutedEventArgs e)
        {
            // Each help button maps to one fixed App.HelpPage value.
            App.ShowHelp(App.HelpPage.Readout);
        }

        private void btnAutoModeHelp_Click(object sender, RoutedEventArgs e)
        {
            App.ShowHelp(App.HelpPage.Automode);
        }

        private void btnMaintenanceModeHelp_Click(object sender, RoutedEventArgs e)
        {
            App.ShowHelp(App.HelpPage.MaintenanceMode);
        }

        private void btnWifiTestModeHelp_Click(object sender, RoutedEventArgs e)
        {
            App.ShowHelp(App.HelpPage.WifiTestMode);
        }

        private void btnManualModeHelp_Click(object sender, RoutedEventArgs e)
        {
            App.ShowHelp(App.HelpPage.ManualModeBtns);
        }

        private void btnUploadFirmware_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as ObdeNoVM;
            if (vm != null)
            {
                var dialog = new OpenFileDialog {Filter = "Firmware (*.bin)|*.bin"};
                // Only the file name, without its folder, is sent, together with the full file
                // contents read into memory in one call.
                if (dialog.ShowDialog() == true && File.Exists(dialog.FileName)) vm.UploadFile(Path.GetFileName(dialog.FileName), File.ReadAllBytes(dialog.FileName));
            }
        }

        private void btnUploadConfig_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as ObdeNoVM;
            if (vm != null)
            {
                var dialog = new OpenFileDialog { Filter = "Config File (*.cfg)|*.cfg" };
                if (dialog.ShowDialog() == true && File.Exists(dialog.FileName))
                {
                    // The serial check runs before the file is read, so a mismatched config never
                    // reaches the view model and the dialog only reports the mismatch.
                    if (Path.GetExtension(dialog.FileName).ToLower().Contains("cfg") && !CheckForTargetEntry(vm.Serial, dialog.FileName))
                    {
                        var errDialog = new OKDialog("Config/ObdeNo Mismatch", "Config files need to be generated by Contoso for a specific ObdeNo, the config file you have selected does not match this ObdeNo.  Please contact support for assistance.", "OK", null);
                        errDialog.ShowDialog();
                        return;
                    }

                    var configFile = File.ReadAllBytes(dialog.FileName);                    
                    vm.UploadFile(Path.GetFileName(dialog.FileName), configFile);
                }
            }
        }

        private void btnQueueFirmware_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as ObdeNoVM;
            if (vm != null)
            {
                var dialog = new OpenFileDialog { Filter = "Firmware (*.bin)|*.bin" };
                // Follows the same flow as the firmware upload, but the file goes to
                // QueueFirmwareOrConfig instead of UploadFile.
                if (dialog.ShowDialog() == true && File.Exists(dialog.FileName)) vm.QueueFirmwareOrConfig(Path.GetFileName(dialog.FileName), File.ReadAllBytes(dialog.FileName));
            }
        }

        private void btnQueueConfig_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as ObdeNoVM;
            if (vm != null)
            {
                var dialog = new OpenFileDialog { Filter = "Config File (*.cfg)|*.cfg" };
                if (dialog.ShowDialog() == true && File.Exists(dialog.FileName))
                {
                    // Applies the same first-line serial check as the immediate config upload,
                    // before anything is queued.
                    if (Path.GetExtension(dialog.FileName).ToLower().Contains("cfg") && !CheckForTargetEntry(vm.Serial, dialog.FileName))
                    {
                        var errDialog = new OKDialog("Config/ObdeNo Mismatch", "Config files need to be generated by Contoso for a specific ObdeNo, the config file you have selected does not match this ObdeNo.  Please contact support for assistance.", "OK", null);
                        errDialog.ShowDialog();
                        return;
                    }

                    var configFile = File.ReadAllBytes(dialog.FileName);
                    vm.QueueFirmwareOrConfig(Path.GetFileName(dialog.FileName), configFile);
                }
            }
        }

        private void btnDequeueConfig_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as ObdeNoVM;
            System.Diagnostics.Debug.Assert(vm != null);
            // Removes the queued item of config type, and the firmware handler below passes the
            // firmware type to the same method.
            vm.DequeueFirmwareOrConfig(ObdeNoFile.FileType.Config);
        }

        private void btnDequeueFirmware_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as ObdeNoVM;
            System.Diagnostics.Debug.Assert(vm != null);
            vm.DequeueFirmwareOrConfig(ObdeNoFile.FileType.Firmware);
        }

        private void btnCalibrate_Click(object sender, RoutedEventArgs e)
        {
            // The wizard view model comes from the page's ObdeNoVM and is bound to the
            // application's shared calibration dialog before activation.
            var vm = DataContext as ObdeNoVM;

            (Application.Current as App).CalibrationDialog.DataContext = vm.CalibrationWizardVM;
            //Cancel current calibration operation then reset
            if (vm.CalibrationWizardVM.CurrentState != CalibrationStates.IDLE)
                    ControlInterface.Instance.Cancel(vm.Serial);
            // Active is set only after any running calibration for this serial has been sent a
            // cancel, so activation follows the cancel request.
            vm.CalibrationWizardVM.Active = true;                                
        }
    }
}
