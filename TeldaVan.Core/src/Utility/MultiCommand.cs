/*
 * Combines several WPF commands into one. It is enabled when any of them can run, and on execution
 * it runs only the first one, in constructor order, whose CanExecute returns true.
 */
using System;
using System.Linq;
using System.Windows.Input;

namespace TeldaVan.Core.Utility
{
    public class MultiCommand : ICommand
    {
        private ICommand[] _commands;

        public MultiCommand(params ICommand[] commands)
        {
            _commands = commands;
        }

        public bool CanExecute(object parameter)
        {
            return _commands.Any(command => command.CanExecute(parameter));
        }

        public void Execute(object parameter)
        {
            foreach (var command in _commands)
            {
                if (command.CanExecute(parameter))
                {
                    command.Execute(parameter);
                    return;
                }
            }
        }

        /// <summary>
        /// Forwards to CommandManager.RequerySuggested, so WPF re-queries on its global triggers
        /// rather than on the inner commands' own CanExecuteChanged events.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
