/*
 * Modal prompt that asks for one line of text and enables OK only while an optional validation
 * callback accepts the current text. The caller reads Input after ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Calvarex.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for GetStringInputDialog.xaml
    /// </summary>
    public partial class GetStringInputDialog : Window
    {
        public delegate Boolean ValidationCallback(string input);

        private ValidationCallback validationCallback_;
        /// <summary>
        /// Stays empty unless OK is pressed, so a cancelled dialog yields an empty Input.
        /// </summary>
        private string input_ = "";

        public GetStringInputDialog(string title, string caption, string tooltip, ValidationCallback validation)
        {
            InitializeComponent();
            Title = title;
            lblCaption.Text = caption;
            tbInput.ToolTip = tooltip;
            // An empty tooltip string is cleared to null, so no blank tooltip appears.
            if (string.IsNullOrEmpty(tooltip)) tbInput.ToolTip = null;

            validationCallback_ = validation;
            // OK starts disabled and is re-evaluated only on TextChanged, so even a callback that
            // accepts empty text leaves OK off until the user types.
            this.btnOK.IsEnabled = false;
        }

        public string Input
        {
            get { return input_; }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            input_ = tbInput.Text;
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void tbInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A null callback accepts any text.
            this.btnOK.IsEnabled = (validationCallback_ == null || validationCallback_(tbInput.Text));
        }

        private void tbTemplateName_TextInput(object sender, TextCompositionEventArgs e)
        {
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Keyboard focus moves to the text box once the window has loaded.
            tbInput.Focus();
        }

    }
}
