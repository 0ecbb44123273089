/*
 * Wraps an action as an ICommand: Execute passes the parameter straight to the action, and
 * CanExecute is true for every parameter.
 */
using System;
using System.Windows.Input;

namespace HTControl.Controls.ViewModels.Common
{
    /// <summary>
    /// Runs an action with the command parameter; always executable.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;

        public RelayCommand(Action<object> execute)
        {
            _execute = execute;
        }

        /// <summary>
        /// Handlers are dropped because CanExecute never changes, so nothing would raise the event.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
