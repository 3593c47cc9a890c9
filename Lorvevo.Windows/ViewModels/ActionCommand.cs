using System;
using System.Windows.Input;

namespace Lorvevo.Windows.ViewModels
{
    /// <summary>
    /// Passes the command parameter, as a T, to the action; it can always run.
    /// </summary>
    public class ActionCommand<T> : ICommand
    {
        private readonly Action<T> _action;

        public ActionCommand(Action<T> action)
        {
            _action = action;
        }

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
            _action((T)parameter);
        }
    }
}
