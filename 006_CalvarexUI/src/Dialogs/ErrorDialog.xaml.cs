/*
 * Simple error window that shows a message through data binding to itself and closes when its
 * button is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace Calvarex.UI.Dialogs
{
    public partial class ErrorDialog : Window
    {
        private string errorMessage;

        
        public string ErrorMessage
        {
            get { return errorMessage; }
        }

        public ErrorDialog(string message)
        {

            errorMessage = message;
            // The window is its own DataContext, so XAML bindings to ErrorMessage resolve against
            // this instance.
            this.DataContext = this;
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

    }
}
