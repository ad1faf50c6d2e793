/*
 * WPF command objects. RelayCommand runs either a parameterless action or a parameter action
 * guarded by an optional predicate, and CloseCommand closes the Window passed to it. Both forward
 * CanExecuteChanged to CommandManager.RequerySuggested, so WPF decides when to query their state
 * again.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace RvtSheetsToDWG.Commands
{
    public class RelayCommand : ICommand
    {
        public class CloseCommand : ICommand
        {
            public bool CanExecute(object parameter) => true;

            public event EventHandler CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }


            public void Execute(object parameter)
            {
                // Any parameter that is not a Window is ignored.
                if (!(parameter is Window window)) return;
                window.Close();
            }
        }

        private readonly Action _act;
        private readonly Predicate<object> m_canExecute;
        private readonly Action<object> m_execute;
        /// <summary>
        /// Leaves m_execute and m_canExecute null; Execute runs _act first, and CanExecute then
        /// always returns true.
        /// </summary>
        public RelayCommand(Action act) => _act = act;


        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            m_execute = execute ?? throw new ArgumentNullException("Execute");
            m_canExecute = canExecute;
        }

        /// <summary>
        /// The predicate decides only when both it and the parameter are non-null; a null parameter
        /// returns true even when a predicate is set.
        /// </summary>
        public bool CanExecute(object parameter = null)
        {
            return !(parameter != null && m_canExecute != null)
                   || m_canExecute(parameter);
        }

        public void Execute(object parameter = null)
        {
            if (_act != null) _act.Invoke();
            else m_execute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
