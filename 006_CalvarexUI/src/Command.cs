using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Calvarex.UI
{
    /// <summary>
    /// ICommand that allows for CanExecuting callbacks to run on the UI thread on which they were
    /// instantiated.  Problem one is solved by not having to register callbacks in the mainwindow 
    /// Problem two: http://code.msdn.microsoft.com/windowsdesktop/CLR-Threads-and-UI-thread-48fcf765/sourcecode?fileId=87942&pathId=1878983214
    /// </summary>
    public abstract class Command : ICommand
    {
        // The dispatcher.  Used when events need to be run on the UI thread
        private readonly Dispatcher _dispatcher;

        // Forcefully require that all derived classes override the CanExecuteChanged event
        // and implement the CanExecute and Execute events.
        public event EventHandler CanExecuteChanged
        {
            // Subscribers are handed to CommandManager, so they are raised whenever WPF requeries
            // commands, not only when this command calls OnCanExecuteChanged.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public abstract bool CanExecute(object parameter);

        public abstract void Execute(object parameter);


        /// <summary>
        /// Captures the dispatcher of the application, or of the constructing thread when there is
        /// no application, so later notifications can be marshalled back to it.
        /// </summary>
        protected Command()
        {
            if (Application.Current != null)
                _dispatcher = Application.Current.Dispatcher;
            else
                _dispatcher = Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// Safe to call from any thread: off the dispatcher thread it re-invokes itself
        /// synchronously there, and on it asks CommandManager to requery every command.
        /// </summary>
        protected virtual void OnCanExecuteChanged()
        {
            // Raise event on the Dispatcher thread.
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.Invoke(new ThreadStart(this.OnCanExecuteChanged),
                    DispatcherPriority.Normal);
            }
            else
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
}
