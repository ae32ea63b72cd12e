/*
 * Wraps a delegate as a WPF ICommand that is always executable.
 */
using System;
using System.Windows.Input;

namespace Brimeto.XYT
{
    internal class SimpleRelayCommand : ICommand
    {
        private Action<object> _action;

        public SimpleRelayCommand(Action<object> action)
        {
            _action = action;
        }

        public bool CanExecute(object parameter) => true;

        /// <summary>
        /// The empty accessors drop subscribers, since CanExecute always returns true.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public void Execute(object parameter) => _action.Invoke(parameter);
    }
}
