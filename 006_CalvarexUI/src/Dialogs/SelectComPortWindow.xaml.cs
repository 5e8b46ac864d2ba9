/*
 * Modal window for choosing a serial port. The combo box list is refreshed from the view model
 * each time it opens, and Connect closes the window with a true result only when an item is
 * selected, exposing that port through ComPort.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Calvarex.UI.Dialogs
{
    public partial class SelectComPortWindow : Window
    {
        private ViewModels.SelectComPortViewModel dialogViewModel;
        private string comPort;

        public string ComPort
        {
            get { return comPort; }
        }

        public SelectComPortWindow()
        {
            InitializeComponent();
            dialogViewModel = new ViewModels.SelectComPortViewModel();
            this.DataContext = dialogViewModel;

        }

        private void ComPort_ConnectButton_Click(object sender, RoutedEventArgs e)
        {

            // When nothing is selected, the view model sets its Feedback message and the window
            // stays open.
            if (dialogViewModel.GetSelectedComPort(this.SelectComPort_ComboBox.SelectedItem) == true)//if selection is successful
            {
                comPort = dialogViewModel.ComPort;
                this.DialogResult = true;//set result as true
                this.Close();//show connect wizard
            };

        }

        //update list when combo box is opened
        private void SelectComPort_ComboBox_DropDownOpened(object sender, EventArgs e)
        {
            // Refreshing on every drop-down picks up ports attached or removed since the window
            // opened.
            dialogViewModel.UpdateComPortList();
        }
    }
}
