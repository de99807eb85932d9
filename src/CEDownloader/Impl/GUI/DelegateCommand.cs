/*
 * Adapts delegates to WPF's ICommand. Execute passes the parameter straight to the action.
 * CanExecute returns true when no predicate was given, and otherwise returns the predicate's
 * result for that parameter.
 */
using System;
using System.Windows.Input;

namespace CEDownloader.Impl.GUI
{
    public class DelegateCommand : ICommand
    {
        private Action<object> executeCommmand;
        private Predicate<object> canExecuteCommand;
        public event EventHandler CanExecuteChanged;        

        /// <summary>
        /// With this constructor, CanExecute always reports true.
        /// </summary>
        public DelegateCommand(Action<object> execute)
        {
            executeCommmand = execute;
        }

        public DelegateCommand(Action<object> execute, Predicate<object> canExecute)
        {
            executeCommmand = execute;
            canExecuteCommand = canExecute;
        }
        #region ICommand Members

        public bool CanExecute(object parameter)
        {
            return canExecuteCommand == null || canExecuteCommand(parameter);
        }

        public void Execute(object parameter)
        {
            executeCommmand(parameter);
        }

        /// <summary>
        /// Returns this same instance, so a binding can reach the command through a property.
        /// </summary>
        public ICommand Command { get { return this; } }

        #endregion
    }
}
