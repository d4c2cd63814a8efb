using System;
using System.Windows.Input;

namespace Telmeria.Hubic.Sync.WPF.ViewModel
{
    /// <summary>
    /// ICommand backed by delegates. The command parameter is cast to T, so a parameter of another
    /// type throws InvalidCastException.
    /// </summary>
    class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        /// <summary>
        /// Create a RelayCommand that can always be executed
        /// </summary>
        public RelayCommand(Action<T> execute)
            : this(execute, _ => true)
        {
        }

        /// <summary>
        /// Create a RelayCommand that can may be not executed
        /// </summary>
        public RelayCommand(Action<T> execute, Func<T, bool> canExecute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("excecute");
            }
            _execute = execute;
            // A null canExecute is accepted here, but CanExecute would then throw when called.
            _canExecute = canExecute;
        }

        /// <summary>
        /// Create a RelayCommand whose availability does not depend on the parameter
        /// </summary>
        public RelayCommand(Action<T> execute, Func<bool> canExecute)
            : this(execute, _ => canExecute())
        {
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute((T) parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Relies on WPF's CommandManager, which raises RequerySuggested on input events, so
            // CanExecute is polled without explicit notification.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            _execute((T) parameter);
        }
    }
}
