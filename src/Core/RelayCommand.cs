/*
 * Wraps delegates as a WPF ICommand: Execute calls the action, and CanExecute calls the predicate
 * or returns true when there is none. CanExecuteChanged hooks CommandManager.RequerySuggested, so
 * WPF re-queries CanExecute on its own input events.
 */
using System;
using System.Windows.Input;

namespace PstSplit.Core
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            // A null action fails when the command is built rather than at its first Execute.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
            => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter)
            => _execute(parameter);

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
