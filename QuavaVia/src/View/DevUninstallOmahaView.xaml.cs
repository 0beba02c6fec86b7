using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CalbeTor.Model;
using QuavaVia.ViewModel;

namespace QuavaVia.View
{
  /// <summary>
  /// Runs the uninstall off the UI thread once shown, and closes its window when it has finished.
  /// </summary>
  public partial class DevUninstallOmahaView : UserControl
  {
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="clients">The apps to uninstall before the updater and the viewer.</param>
    public DevUninstallOmahaView(ICollection<Client> clients)
    {
      InitializeComponent();
      _clients = clients;
      _viewModel = new DevUninstallOmahaViewModel();
      DataContext = _viewModel;
      _viewModel.FinishedUninstall += OnViewModelFinishedUninstall;
      Loaded += OnDevUninstallOmahaViewLoaded;
    }

    private async void OnDevUninstallOmahaViewLoaded(object sender, RoutedEventArgs e)
    {
      // Started once the window is shown, so FinishedUninstall always has a window to close.
      Loaded -= OnDevUninstallOmahaViewLoaded;
      await Task.Run(() => _viewModel.DoOmahaUninstall(_clients));
    }

    private void OnViewModelFinishedUninstall()
    {
      // Raised on the worker thread.
      Dispatcher.Invoke(() => Window.GetWindow(this)?.Close());
    }

    private readonly ICollection<Client> _clients;
    private readonly DevUninstallOmahaViewModel _viewModel;
  }
}
