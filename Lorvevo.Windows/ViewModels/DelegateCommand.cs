/*
 * An ICommand whose action and enablement check are set as properties rather than passed to a
 * constructor.
 */
using System;
using System.Windows.Input;

namespace Lorvevo.App.Services
{
    /// <summary>
    /// Runs CommandAction; without a CanExecuteFunc the command can always run.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        public Action CommandAction { get; set; }
        public Func<bool> CanExecuteFunc { get; set; }

        public void Execute(object parameter)
        {
            // CommandAction must be set before the command runs, or this call throws.
            CommandAction();
        }

        public bool CanExecute(object parameter)
        {
            return CanExecuteFunc == null || CanExecuteFunc();
        }

        public event EventHandler CanExecuteChanged
        {
            // WPF re-queries CanExecute on RequerySuggested, which it raises after its own input
            // events.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
