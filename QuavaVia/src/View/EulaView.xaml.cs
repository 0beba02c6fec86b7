using System;
using System.Windows;
using System.Windows.Controls;

namespace QuavaVia.View
{
  /// <summary>
  /// Shows the licence file; accepting or cancelling sets the result of the hosting dialog.
  /// </summary>
  public partial class EulaView : UserControl
  {
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="path">The licence file to show.</param>
    public EulaView(string path)
    {
      InitializeComponent();
      EulaBrowser.Source = new Uri(path);
    }

    private void OnAcceptBtnClicked(object sender, RoutedEventArgs e)
    {
      Window.GetWindow(this).DialogResult = true;
    }

    private void OnCancelBtnClicked(object sender, RoutedEventArgs e)
    {
      Window.GetWindow(this).DialogResult = false;
    }
  }
}
