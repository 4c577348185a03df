using System;
using System.Diagnostics;
using System.Windows.Input;

namespace ValteLin.ViewModel
{
    //---------------------------------------------
    // https://msdn.microsoft.com/en-us/magazine/dd419663.aspx
    // https://msdn.microsoft.com/en-US/magazine/dn299228.aspx
    //---------------------------------------------

    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;

        private readonly Predicate<object> _canExecute;

        //Initializes a new instance of the RelayCommand class.
        public RelayCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        //Initializes a new instance of the RelayCommand class.
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            // A command without an action is rejected here, so Execute never has to check for
            // null.
            if (execute == null) throw new ArgumentNullException(nameof(execute));
            _execute = execute;
            _canExecute = canExecute;
        }

        //Determines whether this RelayCommand can execute in its current state.
        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            // With no predicate the command is always enabled.
            return _canExecute == null || _canExecute(parameter);
        }


        // Defines the method that will be called when the command
        // is executed.
        //
        // parameter: Data used by the command.

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        /// <summary>
        /// Subscribers are forwarded to CommandManager.RequerySuggested, so WPF re-queries
        /// CanExecute on its own input and focus events. This class has no method to raise the
        /// event itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
