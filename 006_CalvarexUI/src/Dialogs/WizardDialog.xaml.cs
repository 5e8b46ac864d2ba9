/*
 * Window that mirrors a WizardViewModel: its Active flag shows the window modally or hides it, and
 * closing the window is turned into setting Active to false unless ForceClose is set. Button
 * clicks are forwarded to the view model's Next and Cancel callbacks. Handlers are attached when a
 * view model becomes the DataContext and detached when it is replaced or the window is
 * force-closed.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Calvarex.UI.ViewModels;

namespace Calvarex.UI.Dialogs
{
    public partial class WizardDialog : Window
    {
        /// <summary>
        /// Must be set to true before Close for the window to actually close; otherwise closing
        /// only hides it through the view model.
        /// </summary>
        public bool ForceClose { get; set; }

        public WizardDialog()
        {
            InitializeComponent();
            this.DataContextChanged += OnDataContextChanged;
        }

        public void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs ea)
        {
            // if we are changing from moving one data context to another
            if (ea.OldValue != null)
            {
                WizardViewModel oldVm = ea.OldValue as WizardViewModel;
                // Detaching from the previous view model stops it from hiding or showing this
                // window.
                ClearHandlers(oldVm);
            }
            // if we are assigning a viewmodel
            if (this.DataContext != null)
            {
                (this.DataContext as WizardViewModel).PropertyChanged += this.OnPropertyChange;
                // Closing is attached here for each new view model and removed again in
                // ClearHandlers, keeping the subscriptions paired.
                this.Closing += this.OnClose;
            }
        }

        private void ClearHandlers(WizardViewModel vm)
        {
            vm.PropertyChanged -= this.OnPropertyChange;
            this.Closing -= this.OnClose;
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            WizardViewModel viewModel = this.DataContext as WizardViewModel;
            if (viewModel != null) viewModel.NextCallback(sender, e);
        }
        
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            WizardViewModel viewModel = this.DataContext as WizardViewModel;
            // Cancel passes the window itself as sender rather than the button.
            if (viewModel != null) viewModel.CancelCallback(this, new EventArgs());
        }

        private void OnClose(object sender, CancelEventArgs e)
        {
            WizardViewModel viewModel = this.DataContext as WizardViewModel;

            if (!this.ForceClose)
            {
                // Cancelling the close and clearing Active makes OnPropertyChange hide the window,
                // so it can be shown again later.
                e.Cancel = true;
                viewModel.Active = false;
            } else
            {
                e.Cancel = false;
                // A forced close detaches from the view model so later Active changes no longer
                // reach this closed window.
                this.ClearHandlers(viewModel);
            }
        }

        private void OnPropertyChange( object sender, PropertyChangedEventArgs e)
        {
            WizardViewModel viewModel = this.DataContext as WizardViewModel;
            // changed via view model
            if (e.PropertyName == "Active" && !viewModel.Active)
            {
                // Hide rather than Close keeps the window reusable when Active becomes true again.
                this.Hide();
            }
            // programmatically activated through view model, i.e. not closed
            else if (e.PropertyName == "Active" && viewModel.Active)
            {
                // ShowDialog blocks the code that set Active until the dialog ends; the IsVisible
                // check avoids calling it on a window that is already shown.
                if (!this.IsVisible) this.ShowDialog();
            }
        }
    }
}
