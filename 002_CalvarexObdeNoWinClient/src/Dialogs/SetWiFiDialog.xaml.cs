using System.Windows;

namespace Calvarex.ObdeNo.WinClient.Dialogs
{
    /// <summary>
    /// Asks for the hotspot's SSID and pass key; they are read after ShowDialog returns true.
    /// </summary>
    public partial class SetWiFiDialog : Window
    {
        public SetWiFiDialog()
        {
            InitializeComponent();
        }

        public string SSID
        {
            get { return tbSSID.Text; }
        }

        public string PassKey
        {
            get { return tbPassKey.Text; }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
