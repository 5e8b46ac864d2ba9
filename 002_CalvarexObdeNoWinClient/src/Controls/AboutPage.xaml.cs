/*
 * Shows the application version and opens clicked hyperlinks through the operating system's
 * handler for their address.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Diagnostics;

namespace Calvarex.ObdeNo.WinClient.Controls
{
    /// <summary>
    /// Interaction logic for AboutPage.xaml
    /// </summary>
    public partial class AboutPage : UserControl
    {
        public AboutPage()
        {
            InitializeComponent();
            lblVersion.Text = "Version: " + App.VersionString();
        }

		private void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
		    var link = sender as Hyperlink;

		    // Process.Start opens the link's NavigateUri with whatever the system associates with
		    // it; other senders are ignored.
		    if (link != null) Process.Start(link.NavigateUri.ToString());
		}
	}
}
