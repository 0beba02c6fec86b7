using System.Threading.Tasks;
using System.Windows.Input;

namespace QuavaVia
{
    /// <summary>
    /// Provides a generic Command implementation which can be bound to controls which implement <see cref="ICommand"/> for asynchronous functions which require a parameter.
    /// </summary>
    internal interface IAsyncCommand : ICommand
    {
        /// <summary>
        /// Executes the command asynchronously.
        /// </summary>
        Task ExecuteAsync(object parameter);
    }
}
