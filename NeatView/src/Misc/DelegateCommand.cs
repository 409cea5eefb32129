/*
 * Adapts delegates to ICommand in an untyped and a typed variant. CanExecuteChanged hooks
 * CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own triggers and the
 * commands never raise it themselves.
 */
using System;
using System.Windows.Input;

namespace NeatView.Misc {
	public class DelegateCommand : ICommand {
		private readonly Func<bool> _canExecute;
		private readonly Action _command;

		public DelegateCommand(Action command, Func<bool> canExecute = null) {
			// A null action throws at construction rather than at Execute.
			if (command == null) {
				throw new ArgumentNullException();
			}

			_canExecute = canExecute;
			_command = command;
		}

		public event EventHandler CanExecuteChanged {
			add => CommandManager.RequerySuggested += value;
			remove => CommandManager.RequerySuggested -= value;
		}

		public void Execute(object parameter) {
			_command();
		}

		public bool CanExecute(object parameter) {
			// Without a predicate the command is always enabled.
			return _canExecute == null ? true : _canExecute();
		}
	}

	public class DelegateCommand<T> : ICommand {
		private readonly Func<T, bool> _canExecute;
		private readonly Action<T> _command;

		public DelegateCommand(Action<T> command, Func<T, bool> canExecute = null) {
			if (command == null) {
				throw new ArgumentNullException();
			}

			_canExecute = canExecute;
			_command = command;
		}

		public event EventHandler CanExecuteChanged {
			add => CommandManager.RequerySuggested += value;
			remove => CommandManager.RequerySuggested -= value;
		}

		public void Execute(object parameter) {
			// The parameter is cast to T, so it must be a T, or null when T is a reference type.
			_command((T)parameter);
		}

		public bool CanExecute(object parameter) {
			return _canExecute == null ? true : _canExecute((T)parameter);
		}
	}
}
