/*
 * Shows the about box with an AboutViewModel as data context. OK closes the hosting window. The
 * window's Closing event is hooked once the control is loaded and its window exists, so the view
 * model is told of closing however the window is closed.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using QuavaVia.ViewModel;

namespace QuavaVia.View
{
  /// <summary>
  /// Interaction logic for AboutView.xaml
  /// </summary>
  public partial class AboutView : UserControl
  {
    /// <summary>
    /// Constructor.
    /// </summary>
    public AboutView()
    {
      InitializeComponent();
      _viewModel = new AboutViewModel();
      DataContext = _viewModel;
      OkBtn.Click += OnOkBtnClicked;
      Loaded += OnAboutViewLoaded;
    }

    private void OnAboutViewLoaded(object sender, RoutedEventArgs e)
    {
      Window.GetWindow(this).Closing += OnAboutViewClosing;
    }

    private void OnAboutViewClosing(object sender, CancelEventArgs e)
    {
      _viewModel.OnViewClosing();
    }

    private void OnOkBtnClicked(object sender, RoutedEventArgs e)
    {
      Window.GetWindow(this).Close();
    }

    private readonly AboutViewModel _viewModel;
  }
}
