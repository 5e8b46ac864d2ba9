/*
 * Confirmation window with a caption and an OK button, plus a Cancel button only when a cancel
 * caption is given; DialogResult reports which button was pressed.
 */
using System.Windows;
using System.Windows.Controls;

namespace Calvarex.UI.Dialogs
{
    public partial class OKDialog : Window
    {
        public OKDialog(string title, string caption, string okCaption, string cancelCaption = null)
        {
            InitializeComponent();
            Title = title;
            lblCaption.Text = caption;
            btnOK.Content = okCaption;
            btnCancel.Content = cancelCaption;
            // With a null cancel caption, Collapsed removes the Cancel button from the layout
            // instead of leaving an empty gap.
            if (cancelCaption == null) btnCancel.Visibility = Visibility.Collapsed;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Initial focus goes to OK once the window has loaded.
            btnOK.Focus();
        }
    }
}
