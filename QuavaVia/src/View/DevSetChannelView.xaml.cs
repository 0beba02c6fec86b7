using System;
using System.Windows;
using System.Windows.Controls;
using CalbeTor;
using QuavaVia.Model;
using QuavaVia.ViewModel;

namespace QuavaVia.View
{
  /// <summary>
  /// Developer view that lists the server's apps with their channels and sets an app's channel.
  /// </summary>
  public partial class DevSetChannelView : UserControl
  {
    /// <summary>
    /// Constructor.
    /// </summary>
    public DevSetChannelView()
    {
      InitializeComponent();
      _viewModel = new DevSetChannelsViewModel();
      DataContext = _viewModel;
      Loaded += OnDevSetChannelViewLoaded;
    }

    private async void OnDevSetChannelViewLoaded(object sender, RoutedEventArgs e)
    {
      Loaded -= OnDevSetChannelViewLoaded;
      try
      {
        await _viewModel.Initialize();
      }
      catch (Exception ex)
      {
        // A failed server request leaves the list empty instead of ending the app.
        Log.Instance.Error(GetType(), ex.Message, ex);
      }
    }

    private void OnAppListSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // The view model's SelectedApp expects an app, so a cleared selection is not passed on.
      if (AppList.SelectedItem is DevAppClient app)
      {
        _viewModel.SelectedApp = app;
      }
    }

    private readonly DevSetChannelsViewModel _viewModel;
  }
}
