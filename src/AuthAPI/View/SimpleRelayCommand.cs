/*
 * Wraps a delegate as an ICommand. Execute passes its parameter straight to the delegate,
 * CanExecute always returns true, and change subscriptions are dropped.
 */
using System;
using System.Windows.Input;

namespace Brimeto.AuthAPI.View
{
	public class SimpleRelayCommand : ICommand
	{
		private readonly Action<object> _action;

		public SimpleRelayCommand(Action<object> action)
		{
			this._action = action;
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public event EventHandler CanExecuteChanged
		{
			add
			{
			}
			remove
			{
			}
		}

		public void Execute(object parameter)
		{
			this._action(parameter);
		}
	}
}
