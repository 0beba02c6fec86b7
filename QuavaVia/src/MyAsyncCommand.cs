/*
 * Wraps an async delegate as a WPF command: Execute awaits it without returning the task, while
 * ExecuteAsync hands the task to callers that can await it. It can execute only when built with a
 * delegate, and CanExecuteChanged relays CommandManager.RequerySuggested, so WPF re-queries it on
 * its own.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace QuavaVia
{
    /// <summary>
    /// Simple delegate command which executes sync and async methods
    /// </summary>
    public class MyAsyncCommand : IAsyncCommand
    {
        private readonly Func<Task> _command;

        #region ctor
        public MyAsyncCommand()
        {
        }

        public MyAsyncCommand(Func<Task> command)
        {
            _command = command;
        }
        #endregion

        #region public methods

        public bool CanExecute(object parameter)
        {
            return _command != null;
        }

        public async void Execute(object parameter)
        {
            await ExecuteAsync(parameter);
        }

        public Task ExecuteAsync(object parameter)
        {
            return _command();
        }

        #endregion

        #region events
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
        #endregion

        #region private methods
        protected void RaiseCanExecuteChanged()
        {
            // Forces WPF to raise RequerySuggested, which reaches each subscriber of
            // CanExecuteChanged.
            CommandManager.InvalidateRequerySuggested();
        }
        #endregion
    }
}
