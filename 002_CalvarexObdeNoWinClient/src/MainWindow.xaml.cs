/*
 * Shows the units that the base-station service reports and the state of the Windows service. Once
 * the window has loaded, it subscribes to unit details and then opens the session, so each unit
 * the service reports gets one ObdeNoVM, placed in sorted order. When a unit's view model raises
 * Deleted, it is removed from the list and disposed. The service-status label is refreshed from
 * the service controller whenever that controller reports a change.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Calvarex.ObdeNo.WinClient.Service;
using Calvarex.ObdeNo.WinClient.ViewModels;
using Calvarex.UI;
using ObdeNoConnectionMethod = Calvarex.Common.DeviceAPI.DeviceConstants.ConnectionMethod;

namespace Calvarex.ObdeNo.WinClient
{
    /// <summary>
    /// The client's one window: the units the service knows (one ObdeNoVM each, in their own
    /// order), the selected unit's page, the settings and about pages, and the state of the
    /// Windows service.
    /// </summary>
    public partial class MainWindow : CalvarexWindow
    {
        private readonly ObservableCollection<ObdeNoVM> mUnits = new ObservableCollection<ObdeNoVM>();
        private readonly ObdeNoServiceController mServiceController = new ObdeNoServiceController();

        public MainWindow()
        {
            InitializeComponent();
            lbUnits.ItemsSource = mUnits;
            settingsPage.DataContext = new SettingsVM();
            lblServiceStatus.Text = mServiceController.Status;
            mServiceController.ServiceStatusChanged += ServiceController_ServiceStatusChanged;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribed before Connect and the requests below, so details the service sends as
            // soon as the session opens are not missed.
            ControlInterface.Instance.ObdeNoDetails += Instance_ObdeNoDetails;
            ControlInterface.Instance.Connect();
            ControlInterface.Instance.GetAllObdeNoDetails();
            ControlInterface.Instance.GetServiceSettings();
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            mServiceController.Dispose();
        }

        private void ServiceController_ServiceStatusChanged(object sender, EventArgs e)
        {
            // The label is set through the dispatcher because the change may be reported off the
            // UI thread.
            Dispatcher.Invoke(new Action(() => lblServiceStatus.Text = mServiceController.Status));
        }

        private void btnStartService_Click(object sender, RoutedEventArgs e)
        {
            mServiceController.Start();
        }

        private void btnStopService_Click(object sender, RoutedEventArgs e)
        {
            mServiceController.Stop();
        }

        /// <summary>A unit seen for the first time gets its view model, which follows it from then on.</summary>
        private void Instance_ObdeNoDetails(object sender, ObdeNoDetailsEventArgs eventArgs)
        {
            // Callbacks arrive on WCF threads, so the collection bound to lbUnits is only changed
            // on the UI thread.
            Dispatcher.Invoke(new Action(() =>
            {
                foreach (var details in eventArgs.Details)
                {
                    // A serial already listed or reported as deleted adds no second entry.
                    if (details.Method == ObdeNoConnectionMethod.Deleted || mUnits.Any(unit => unit.Serial == details.Serial))
                        continue;
                    var vm = new ObdeNoVM(details.Serial, details);
                    vm.Deleted += Unit_Deleted;
                    // The index is the count of units that sort before the new one, which keeps
                    // the list ordered: with A and C listed and B new, one unit precedes it, so B
                    // goes to index 1.
                    mUnits.Insert(mUnits.Count(unit => unit.CompareTo(vm) < 0), vm);
                }
            }));
        }

        private void Unit_Deleted(object sender, EventArgs e)
        {
            var vm = (ObdeNoVM)sender;
            mUnits.Remove(vm);
            vm.Dispose();
        }
    }
}
