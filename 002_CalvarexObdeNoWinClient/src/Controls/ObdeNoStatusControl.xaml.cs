/*
 * Code-behind for a WPF status control whose Cancel button forwards the click to the ObdeNoVM
 * bound as its DataContext.
 */
using Calvarex.UI;
using Calvarex.ObdeNo.WinClient.ViewModels;
using System.Windows;
using System.Windows.Controls;
using Calvarex.ObdeNo.WinClient.Controllers;

namespace Calvarex.ObdeNo.WinClient.Controls
{
    /// <summary>
    /// Interaction logic for ObdeNoStatusControl.xaml
    /// </summary>
    public partial class ObdeNoStatusControl : UserControl
    {
        public ObdeNoStatusControl()
        {
            InitializeComponent();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // The "as" cast yields null when the DataContext is unset or holds another type, so
            // the click then does nothing.
            ObdeNoVM obdeNoVM = DataContext as ObdeNoVM;

            if (obdeNoVM != null)
                obdeNoVM.Cancel();
        }
    }
}
