using System;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Calvarex.UI.Dialogs;

namespace Calvarex.ObdeNo.WinClient
{
    /// <summary>
    /// The client's start: shows the main window, owns the shared calibration wizard and shows any
    /// unhandled error in an ExceptionDialog.
    /// </summary>
    public class App : Application
    {
        /// <summary>Help pages, each shown from OnlineHelp/&lt;name&gt;.html next to Calvarex.UI.dll.</summary>
        public enum HelpPage
        {
            Readout,
            Automode,
            MaintenanceMode,
            WifiTestMode,
            ManualModeBtns,
            SettingsGeneral,
            SettingsWifi,
            SettingsFileHandling
        }

        /// <summary>One wizard window for every unit; its DataContext is the unit's CalibrationWizardVM.</summary>
        public WizardDialog CalibrationDialog { get; private set; }

        [STAThread]
        public static void Main()
        {
            new App().Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            ShutdownMode = ShutdownMode.OnMainWindowClose;

            MainWindow = new MainWindow();
            MainWindow.Show();
            // The owner must have been shown before it can own the wizard.
            CalibrationDialog = new WizardDialog { Owner = MainWindow };
            MainWindow.Closing += (sender, args) => CalibrationDialog.ForceClose = true;
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            new ExceptionDialog(e.Exception) { Owner = MainWindow != null && MainWindow.IsVisible ? MainWindow : null }.ShowDialog();
            e.Handled = true;
        }

        public static void ShowHelp(HelpPage page)
        {
            OnlineHelp.Instance.Show(page + ".html");
        }

        public static string VersionString()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
