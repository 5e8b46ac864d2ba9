using Calvarex.UI;

namespace Calvarex.ObdeNo.WinClient
{
    /// <summary>
    /// The client's one window: a tab for each page.
    /// </summary>
    public partial class MainWindow : CalvarexWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
