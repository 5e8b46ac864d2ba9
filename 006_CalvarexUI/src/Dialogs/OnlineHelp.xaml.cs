/*
 * Single reusable help window that loads a named page from an OnlineHelp folder beside this
 * library's assembly into a web view. The window is placed near the right edge of the primary
 * screen and centred vertically.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Reflection;
using System.IO;

namespace Calvarex.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for OnlineHelp.xaml
    /// </summary>
    public partial class OnlineHelp : Window
    {
        /// <summary>
        /// Shared instance; it is replaced whenever it is missing or no longer visible, so a hidden
        /// or closed window is never reused.
        /// </summary>
        private static OnlineHelp instance_;

        // widths for HD laptop display & typical cable
        private const int idealHeight = 800;
        /// <summary>
        /// Gap in pixels kept between the window's right edge and the screen's right edge.
        /// </summary>
        private const int rightMargin = 50;

        private OnlineHelp()
        {
            InitializeComponent();
            // Example: a 1920-wide screen and a 600-wide window give Left = 1920 - (600 + 50) =
            // 1270.
            Left = SystemParameters.PrimaryScreenWidth - (Width + rightMargin);
            Top = (SystemParameters.PrimaryScreenHeight - Height) / 2;
        }

        public static OnlineHelp Instance
        {
            get
            {
                if ((instance_ == null) || (instance_.IsVisible == false))
                {
                    instance_ = new OnlineHelp();
                    instance_.Owner = Application.Current.MainWindow;        // causes dialog to stay on top of main window
                }
                return instance_;
            }
        }

        public void Show(string pagename)
        {
            string myLocalDirectory = System.IO.Path.GetDirectoryName(Assembly.GetAssembly(typeof(Dialogs.OnlineHelp)).Location);
            // Example: page "index.html" resolves to <assembly folder>\OnlineHelp\index.html.
            string pagePath = System.IO.Path.Combine(myLocalDirectory, "OnlineHelp", pagename);
            wvHelpView.Navigate(pagePath);
            this.Show();
            // Activate brings the window to the front even if it was already visible.
            Activate();
        }

    }
}
