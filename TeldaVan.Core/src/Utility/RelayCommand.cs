/*
 * Adapts a delegate and an optional predicate to WPF's ICommand: Execute passes the parameter
 * straight to the delegate, and CanExecute is true whenever no predicate was given.
 */
using System;
using System.Windows.Input;

namespace TeldaVan.Core.Utility
{
    /// <summary>
    /// Command that runs a delegate; enabled while the optional predicate allows it, re-queried
    /// through CommandManager.RequerySuggested.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        /// <summary>
        /// Handlers join the global RequerySuggested event, so this class never raises the event
        /// itself; WPF re-queries CanExecute when CommandManager suggests it.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
