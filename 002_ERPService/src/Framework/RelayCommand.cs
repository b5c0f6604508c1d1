using System;
using System.Windows.Input;

namespace ERP.Service.Framework
{
    /// <summary>
    /// Command that runs an action with the command parameter; it can always execute.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;

        public RelayCommand(Action<object> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }

    /// <summary>
    /// Command whose parameter is typed as T.
    /// </summary>
    public class RelayCommand<T> : RelayCommand
    {
        public RelayCommand(Action<T> execute) : base(p => execute((T)p))
        {
        }
    }
}
