/*
 * Wraps a parameterless action and an optional guard as an ICommand. The class raises
 * CanExecuteChanged only from NotifyCanExecuteChanged, so callers must call it whenever the
 * guard's answer may have changed.
 */
using System;
using System.Windows.Input;


namespace MTPControl.Helpers
{
    public class DelegateCommand : ICommand
    {
        private readonly Action _commandAction;
        private readonly Func<bool> _canExecuteCommandAction;

        public DelegateCommand(Action commandAction, Func<bool> canExecuteCommandAction = null)
        {
            _commandAction = commandAction;
            _canExecuteCommandAction = canExecuteCommandAction;
        }

        #region ICommand Members
        bool ICommand.CanExecute(object parameter)
        {
            // With no guard supplied, the command is always enabled.
            return _canExecuteCommandAction == null || _canExecuteCommandAction();
        }

        public event EventHandler CanExecuteChanged;
        #endregion

        void ICommand.Execute(object parameter)
        {
            _commandAction();
        }

        public void NotifyCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
