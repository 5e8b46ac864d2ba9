/*
 * Code-behind for a settings control that works against a SettingsVM data context.
 * PasswordBox.Password cannot be data-bound, so the password is copied between the box and the
 * view model by hand. The save, hotspot start, stop and setup, and backup-folder buttons forward
 * to the view model. The login test pushes the typed credentials into the shared RestApi singleton
 * and starts an asynchronous check. Its answer comes back through the ResponseReceived
 * subscription made in the constructor. Handlers that may run off the UI thread re-invoke
 * themselves on the dispatcher, and most handlers do nothing when DataContext is not a SettingsVM.
 */
using Calvarex.Common.REST;
using Calvarex.ObdeNo.WinClient.Dialogs;
using Calvarex.ObdeNo.WinClient.Service;
using Calvarex.ObdeNo.WinClient.ViewModels;
using Ookii.Dialogs.Wpf;
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Net.WebSockets;

namespace Calvarex.ObdeNo.WinClient.Controls
{
    /// <summary>
    /// Interaction logic for SettingsPage.xaml
    /// </summary>
    public partial class SettingsPage : UserControl
    {
        public SettingsPage()
        {
            InitializeComponent();

            // The subscription is made once per control instance, and the handler does not check
            // who started a check, so every login-check response raised by RestApi updates this
            // page.
            RestApi.Instance.ResponseReceived += LoginCheck__ResponseReceived;
            // The result text and icon stay hidden until a test is run or a response arrives.
            lblWebServiceLoginResult.Visibility = Visibility.Hidden;
            lblWebServiceLoginResultIcon.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The typed password reaches the view model only when the box loses focus, so the view
        /// model does not see edits made before that.
        /// </summary>
        private void pbPassword_LostFocus(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as SettingsVM;

            if (vm != null)
                vm.WSPasswordModified = pbPassword.Password;
        }

        /// <summary>
        /// Fills the password box from the view model, then listens for later changes so that
        /// vm_PropertyChanged can keep the box in step.
        /// </summary>
        private void UserControl_DataContextChanged_1(object sender, DependencyPropertyChangedEventArgs e)
        {
            var vm = DataContext as SettingsVM;

            if (vm != null)
            {
                this.pbPassword.Password = vm.WSPasswordModified;

                vm.PropertyChanged += vm_PropertyChanged;
            }
        }

        /// <summary>
        /// When raised on a worker thread, this method re-invokes itself synchronously on the
        /// dispatcher, where CheckAccess succeeds and the UI update runs; only the
        /// WSPasswordModified property is acted on.
        /// </summary>
        void vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (Dispatcher.CheckAccess())
            {
                if (e.PropertyName == "WSPasswordModified")
                    this.pbPassword.Password = (sender as SettingsVM).WSPasswordModified;
            }
            else
                this.Dispatcher.Invoke(new System.ComponentModel.PropertyChangedEventHandler(vm_PropertyChanged), new Object[] { sender, e });
        }

        /// <summary>
        /// Both fields must be non-empty; otherwise only the "No Credentials defined." message is
        /// shown and no request is made.
        /// </summary>
        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(tbUsername.Text) && !string.IsNullOrEmpty(pbPassword.Password))
            {
                try
                {
                    var vm = DataContext as SettingsVM;

                    if (vm == null)
                        return;

                    // The form's username and password are pushed into the shared RestApi before
                    // the check starts, together with the view model's test-server flag and base
                    // station name.
                    RestApi.Instance.SetCredentials(tbUsername.Text, pbPassword.Password, vm.TestServerEnabledModified);
                    RestApi.Instance.BaseStationName = vm.BaseStationNameModified;

                    lblWebServiceLoginResult.Text = "Testing...";
                    lblWebServiceLoginResult.Visibility = Visibility.Visible;

                    // No result is returned here; it arrives later through
                    // LoginCheck__ResponseReceived, which replaces the "Testing..." text.
                    RestApi.Instance.LoginCheckAsync();
                }
                catch (EndpointNotFoundException)
                {
                    // Only an exception thrown synchronously while starting the check is caught
                    // here.
                    lblWebServiceLoginResult.Text = "Failed, No Internet Connection.";
                    lblWebServiceLoginResult.Visibility = Visibility.Visible;
                }
            }
            else
            {
                lblWebServiceLoginResult.Text = "No Credentials defined.";
                lblWebServiceLoginResult.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Marshals to the UI thread in the same way as vm_PropertyChanged, then picks the text,
        /// glyph and colour from IsLoginOK; this is the only place the icon label is made visible.
        /// </summary>
        void LoginCheck__ResponseReceived(object sender, RestApi.LoginCheckResponseEventArgs args)
        {
            if (Dispatcher.CheckAccess())
            {
                lblWebServiceLoginResult.Text = args.IsLoginOK == true ? "Success" : "Failure";
                lblWebServiceLoginResult.Visibility = Visibility.Visible;

                lblWebServiceLoginResultIcon.Text = args.IsLoginOK ? "\uf00c" : "\uf00d";
                lblWebServiceLoginResultIcon.Foreground = args.IsLoginOK ? new SolidColorBrush(Colors.LimeGreen) : new SolidColorBrush(Colors.OrangeRed);
                // The failure glyph gets one unit of top padding, and the success glyph gets none.
                lblWebServiceLoginResultIcon.Padding = new Thickness(0, args.IsLoginOK ? 0 : 1, 0, 0);

                lblWebServiceLoginResultIcon.Visibility = Visibility.Visible;
            }
            else
                this.Dispatcher.Invoke(new RestApi.LoginCheckResponseEventHandler(LoginCheck__ResponseReceived), new Object[] { sender, args });
        }

        private void btnSettingsHelp_Click(object sender, RoutedEventArgs e)
        {
            // Tab indices 0, 1 and 2 map to the general, Wi-Fi and file-handling help pages; any
            // other index shows no help.
            if (SettingsPageTabControl.SelectedIndex == 0)
                App.ShowHelp(App.HelpPage.SettingsGeneral);
            else if (SettingsPageTabControl.SelectedIndex == 1)
                    App.ShowHelp(App.HelpPage.SettingsWifi);
            else if (SettingsPageTabControl.SelectedIndex == 2)
                    App.ShowHelp(App.HelpPage.SettingsFileHandling);
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as SettingsVM;

            if (vm != null)
                vm.LocalHotspot.Start();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as SettingsVM;

            if (vm != null)
                vm.LocalHotspot.Stop();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as SettingsVM;

            if (vm != null)
                vm.Save();
        }

        private void btnSetupHotspot_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as SettingsVM;

            if (vm != null)
            {
                var setWiFiDialog = new SetWiFiDialog();
                // The owner is the window that contains the parent element, so the dialog opens
                // modally over it.
                setWiFiDialog.Owner = Window.GetWindow(Parent);
                // ShowDialog returns a nullable bool, and the SSID and key are applied only on
                // true, not on false or null.
                if (setWiFiDialog.ShowDialog() == true)
                    vm.LocalHotspot.SetSSID(setWiFiDialog.SSID, setWiFiDialog.PassKey);
            }
        }

        private void SelectBackupPath(object sender, RoutedEventArgs e)
        {
            var model = DataContext as SettingsVM;

            if (model != null)
            {
                var folderBrowser = new VistaFolderBrowserDialog();

                // A cancelled dialog leaves BackupPathModified unchanged.
                if (folderBrowser.ShowDialog() == true)
                {
                    model.BackupPathModified = folderBrowser.SelectedPath;
                }
            }
        }
    }
}
