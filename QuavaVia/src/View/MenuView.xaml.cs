using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using CalbeTor.Model;
using CalbeTor.Services;
using QuavaVia.ViewModel;

namespace QuavaVia.View
{
  /// <summary>
  /// Interaction logic for MenuView.xaml
  /// </summary>
  public partial class MenuView : UserControl
  {
    /// <summary>
    /// Constructor. HomeView reads the DataContext right after its own InitializeComponent, so it
    /// is set here.
    /// </summary>
    public MenuView()
    {
      InitializeComponent();
      _viewModel = new MenuViewModel();
      DataContext = _viewModel;
      _viewModel.UninstallOmahaRequested += OnViewModelUninstallOmahaRequested;
      _viewModel.UninstallAllRequested += OnViewModelUninstallAllRequested;
      _viewModel.NetworkNotAvailable += OnViewModelNetworkNotAvailable;
      Loaded += OnMenuViewLoaded;
    }

    private void OnMenuViewLoaded(object sender, RoutedEventArgs e)
    {
      // The host window is only reachable once the control is loaded, not in the constructor.
      Loaded -= OnMenuViewLoaded;
      Window.GetWindow(this).Closing += OnMenuViewClosing;
    }

    private void OnMenuViewClosing(object sender, CancelEventArgs e)
    {
      // The view model stores the event log level in the settings only here.
      _viewModel.OnViewClosing();
    }

    /// <summary>
    /// Without clients only the updater itself and the viewer are removed.
    /// </summary>
    private void OnViewModelUninstallOmahaRequested()
    {
      _viewModel.DoOmahaUninstall(new List<Client>());
    }

    private void OnViewModelUninstallAllRequested()
    {
      _viewModel.DoOmahaUninstall(App.Current.Services.GetRequiredService<IRegistryUtils>().GetClients() ?? new List<Client>());
    }

    private void OnViewModelNetworkNotAvailable()
    {
      MessageBox.Show(TelmeVex.Resources.UnableToConnectToServer, TelmeVex.Resources.Warning);
    }

    private readonly MenuViewModel _viewModel;
  }
}
