/*
 * Crash-report window that writes the entry application's product name and version, followed by
 * the full exception text, into a rich text box, with buttons to close the window or copy that
 * text to the clipboard.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Reflection;
using System.Diagnostics;

namespace Calvarex.UI.Dialogs
{
    public partial class ExceptionDialog : Window
    {
        
        public ExceptionDialog(Exception exception)
        {
            this.InitializeComponent();
            // Version data is read from the entry assembly's file, so it names the host
            // application rather than this library.
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
            this.rtbExceptionText.AppendText("Application: " + versionInfo.ProductName + " (" + versionInfo.ProductVersion + ")" + Environment.NewLine + Environment.NewLine);
            this.rtbExceptionText.AppendText(exception.ToString());
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }



        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // A TextRange spanning the whole document pulls out its plain text for the clipboard.
            Clipboard.SetText(new TextRange(rtbExceptionText.Document.ContentStart, rtbExceptionText.Document.ContentEnd).Text);
        }


    }
}
