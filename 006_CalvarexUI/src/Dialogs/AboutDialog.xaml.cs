/*
 * About window that fills its XAML-defined text fields from constructor arguments and opens the
 * help link through the operating system when it is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Diagnostics;

namespace Calvarex.UI.Dialogs
{
    public partial class AboutDialog : Window
    {
        public AboutDialog(string appName, string version, string contributors, string userManualPath, UserControl openSourceSoftware)
        {
            InitializeComponent();

            AppTitle.Text = appName;
            Contributors.Text = contributors;
            Copyright.Text = Copyright.Text.Replace( "<year>", DateTime.Now.Year.ToString());

            VersionInfo.Text = version;

            // The Uri constructor throws if userManualPath is not an absolute URI or rooted path.
            HelpLink.NavigateUri = new Uri(userManualPath);

            OpenSourceSoftware.Content = openSourceSoftware;
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Hyperlink hyperlink = sender as Hyperlink;
            if (hyperlink != null)
            {
                // LocalPath turns a file URI back into a plain filesystem path, which
                // Process.Start hands to the shell to open.
                Process.Start(hyperlink.NavigateUri.LocalPath);
            }
        }
    }
}
