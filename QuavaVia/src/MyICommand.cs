/*
 * Two delegate commands for WPF bindings, one passing the parameter cast to T and one ignoring it.
 * Each stores an execute delegate and an optional predicate, and raises CanExecuteChanged only
 * from RaiseCanExecuteChanged, so callers must call it after the predicate's inputs change.
 */
using System;
using System.Windows.Input;

namespace QuavaVia
{
    public class MyICommand<T> : ICommand
    {
        /// <summary>
        /// Set only by the constructors; the command never swaps its delegates.
        /// </summary>
        Action<T> _targetExecuteMethod;
        Func<T, bool> _targetCanExecuteMethod;

        public event EventHandler CanExecuteChanged;

        #region methods
        public MyICommand(Action<T> executeMethod)
        {
            _targetExecuteMethod = executeMethod;
        }

        public MyICommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
        {
            _targetExecuteMethod = executeMethod;
            _targetCanExecuteMethod = canExecuteMethod;
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool CanExecute(object parameter)
        {
           // With a predicate, the parameter is cast to T and the predicate decides; without one,
           // the command is enabled whenever an execute delegate exists.
           if (_targetCanExecuteMethod != null)
            {
                T tParam = (T)parameter;
                return _targetCanExecuteMethod(tParam);
            }

            if (_targetExecuteMethod != null)
            {
                return true;
            }

                return false;
        }

        public void Execute(object parameter)
        {
            // A null execute delegate makes Execute do nothing rather than throw.
            if (_targetExecuteMethod != null)
            {
                _targetExecuteMethod((T)parameter);
            }
        }
        #endregion // methods
    }


    public class MyICommand : ICommand
    {
        private Action _targetExecuteMethod;
        private Func<bool> _targetCanExecuteMethod;

        public event EventHandler CanExecuteChanged;

        public MyICommand(Action executeMethod)
        {
            _targetExecuteMethod = executeMethod;
        }

        public MyICommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            _targetExecuteMethod = executeMethod;
            _targetCanExecuteMethod = canExecuteMethod;
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// With a predicate set, its result is returned. Without a predicate, the result depends
        /// only on whether an execute delegate exists.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return _targetCanExecuteMethod?.Invoke() ?? _targetExecuteMethod is not null;
        }

        public void Execute(object parameter)
        {
            // As in the generic form, a missing delegate is skipped, and the parameter is ignored.
            _targetExecuteMethod?.Invoke();
        }
    }
}
