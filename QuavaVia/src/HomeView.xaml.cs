/*
 * Runs the main window. It creates the home view model as data context, turns view-model events
 * into message boxes and passes menu-model events back to the view model. It also restores and
 * saves the window size and position through the general settings. The geometry recorded in the
 * constructor is the baseline that OnClosing compares against, so only changed values are written
 * back. After the first render the view model is initialized and the list is sorted by the name
 * column; header clicks then toggle the direction, with system apps ordered before the others. The
 * press, move and release handlers on the list share fields to drag-scroll it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using QuavaVia.Model;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Data;
using QuavaVia.ViewModel;
using TelmeVex;
using QuavaVia.Settings;

namespace QuavaVia
{
  /// <summary>
  /// Demonstrates usage of HomeViewModel and bindings in XAML.
  /// </summary>
  public partial class HomeView : Window
  {
    /// <summary>
    /// Constructor.
    /// </summary>
    public HomeView()
    {
      InitializeComponent();
      _viewModel = new HomeViewModel();
      DataContext = _viewModel;
      // Each selection change in the list makes the view model process the currently selected
      // apps.
      ItemList.SelectionChanged += OnItemListSelectionChanged;
      _viewModel.ViewerRestartPrompt += OnViewModelViewerRestartPrompt;
      _viewModel.NetworkNotAvailable += OnViewModelNetworkNotAvailable;
      _viewModel.EulaNotAccepted += OnViewModelEulaNotAccepted;
      _viewModel.MeteredConnectionNotAllowed += OnViewModelMeteredConnectionNotAllowed;
      _viewModel.OmahaUninstallRequested += async (p) => { await OnViewModelOmahaUninstallRequestedAsync(p); } ;

      _generalSettings = _viewModel.SettingsManager.GeneralSettings;
      // When the window starts maximized, only the stored size becomes the baseline; the top and
      // left baselines keep their default of 0.
      if (_generalSettings.Maximized)
      {
        WindowState = WindowState.Maximized;
        _windowWidthAtStart = _generalSettings.WindowWidth;
        _windowHeightAtStart = _generalSettings.WindowHeight;
      }
      else
      {
        // We get NaN if the settings file doesn't exist.
        if (_generalSettings.WindowWidth > 0)
        {
          // A NaN or non-positive stored width fails this test, so the width set in XAML stays.
          Width = _generalSettings.WindowWidth;
        }
        if (_generalSettings.WindowHeight > 0)
        {
          Height = _generalSettings.WindowHeight;
        }
        if (!Double.IsNaN(_generalSettings.WindowTop))
        {
          Top = _generalSettings.WindowTop;
        }
        if (!Double.IsNaN(_generalSettings.WindowLeft))
        {
          Left = _generalSettings.WindowLeft;
        }

        // The baseline is read after the settings are applied, so a window restored to 800 wide
        // and closed at 800 writes no width.
        _windowWidthAtStart = Width;
        _windowHeightAtStart = Height;
        _windowTopAtStart = Top;
        _windowLeftAtStart = Left;
      }

      // MenuView's data context must be a MenuViewModel, or this cast throws an
      // InvalidCastException.
      var menuVM = (MenuViewModel)MenuView.DataContext;
      menuVM.OnRefreshList += OnMenuViewRefreshList;
      menuVM.OnDisplayUninstalledSet += OnMenuViewDisplayUninstalledSet;
      // F5 runs the refresh command and Ctrl+Alt+D runs EnableDevOptionsCommand, whatever control
      // has focus in the window.
      InputBindings.AddRange(new Collection<KeyBinding> { new KeyBinding(menuVM.RefreshListCommand, Key.F5, 0), new KeyBinding(menuVM.EnableDevOptionsCommand, new KeyGesture(Key.D, ModifierKeys.Control | ModifierKeys.Alt)) });
    }

    /// <summary>
    /// Initializes the view model and applies the initial sort once the content is rendered.
    /// </summary>
    /// <param name="e"></param>
    protected override void OnContentRendered(EventArgs e)
    {
      base.OnContentRendered(e);
      // The view model is initialized only once the window has rendered, and before the first sort
      // is applied.
      _viewModel.Initialize();
      if (NameColHeader != null)
      {
        // The header's Tag holds the property name to sort by; without a string Tag there is no
        // initial sort.
        var sortTarget = NameColHeader.Tag as string;
        if (sortTarget != null)
        {
          var firstDirection = ListSortDirection.Ascending;
          Sort(sortTarget, firstDirection);
          // Recording the name header as last clicked makes the first click on it sort descending.
          _lastHeaderClicked = NameColHeader;
          _lastDirection = firstDirection;
          SortIndicator.SetSortDirection(NameColHeader, firstDirection);
        }
      }
    }

    /// <summary>
    /// Saves the window state to the settings and shuts down the application.
    /// </summary>
    /// <param name="e"></param>
    protected override void OnClosing(CancelEventArgs e)
    {
      base.OnClosing(e);
      // Possibly save state in user preferences
      if (WindowState == WindowState.Maximized)
      {
          // The flag always records the state at closing, so the next start opens maximized only
          // if the window was maximized when closed.
          _generalSettings.Maximized = true;
      }
      else if (_generalSettings.Maximized)
      {
        _generalSettings.Maximized = false;
      }

      // ActualWidth and ActualHeight are the rendered size. Values equal to the baseline, or the
      // screen size of a maximized window, leave the stored setting untouched.
      if (WindowState != WindowState.Maximized && _windowWidthAtStart != ActualWidth)
      {
        // For example, a window that started 800 wide and closes at 1024 stores 1024.
        _generalSettings.WindowWidth = ActualWidth;
      }

      if (WindowState != WindowState.Maximized && _windowHeightAtStart != ActualHeight)
      {
        _generalSettings.WindowHeight = ActualHeight;
      }

      // Position is compared and saved even when the window is maximized.
      if (_windowTopAtStart != Top)
      {
        _generalSettings.WindowTop = Top;
      }

      if (_windowLeftAtStart != Left)
      {
        _generalSettings.WindowLeft = Left;
      }

      // Closing this window ends the whole application.
      System.Windows.Application.Current.Shutdown();
    }

    private void OnViewModelNetworkNotAvailable()
    {
      MessageBox.Show(TelmeVex.Resources.UnableToConnectToServer, TelmeVex.Resources.Warning);
    }

    private void OnViewModelEulaNotAccepted()
    {
      MessageBox.Show(string.Format(TelmeVex.Resources.EulaNotAccepted, "QuavaVia", TelmeVex.Resources.LicenseAgreement), TelmeVex.Resources.Warning);
    }

    private void OnViewModelMeteredConnectionNotAllowed()
    {
      MessageBox.Show(TelmeVex.Resources.MeteredConnectionIsNotAllowed, TelmeVex.Resources.Warning);
    }

    private void OnMenuViewDisplayUninstalledSet(bool value)
    {
      _viewModel.OnDisplayUninstalledSet(value);
    }

    private void OnMenuViewRefreshList()
    {
      _viewModel.OnRefreshList();
    }

    private void OnViewModelViewerRestartPrompt()
    {
      // Invoke shows the box on the UI thread, so the event may be raised from a worker thread.
      System.Windows.Application.Current.Dispatcher.Invoke(() =>
      {
        MessageBox.Show($"QuavaVia {TelmeVex.Resources.RestartInstructions}", TelmeVex.Resources.Update, MessageBoxButton.OK, MessageBoxImage.Information);
      });
    }

    private void OnItemListSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // Only selection changes raised by a ListView are passed to the view model.
      if (!(sender is ListView))
      {
        return;
      }
      _viewModel.HandleSelectedApps();
    }

    private void OnItemListMouseDown(object sender, MouseButtonEventArgs e)
    {
      // A press on the list clears the selection through the command, if the command is set.
      _viewModel.DeselectAll?.Execute(null);
    }

    /// <summary>
    /// When the user checks/uses a checkbox associated with update, we must make sure there's no selected items in the list.
    /// Otherwise, we'd be calling events for DeselectAll recursively.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnUpdatePermissionCheckBoxClicked(object sender, RoutedEventArgs e)
    {
      _viewModel.DeselectAll.Execute(null);
    }

    private async Task OnViewModelOmahaUninstallRequestedAsync(IDictionary<Guid, string> clients)
    {
      // A null or empty map shows no prompt and uninstalls nothing.
      if (clients != null && clients.Count() > 0)
      {
        // Put the apps to be uninstalled in a string message
        string uninstallPrompt = null;
        foreach (var client in clients)
        {
          // Appending to null starts from an empty string, so two apps A and B give "A", newline,
          // "B", newline.
          uninstallPrompt += client.Value + Environment.NewLine;
        }

        // The list is framed by blank lines in the prompt, and only a Yes answer starts the
        // uninstall.
        if (MessageBox.Show(string.Format(TelmeVex.Resources.UninstallPrompt, Environment.NewLine + Environment.NewLine,
          uninstallPrompt, Environment.NewLine + Environment.NewLine), TelmeVex.Resources.UninstallAppsTitle,
          MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
          await _viewModel.DoOmahaUninstallAsync(clients);
        }
      }
    }

    /// <summary>
    /// Searches depth-first, checking the object itself first, returns the first ScrollViewer
    /// found, and returns null if there is none.
    /// </summary>
    private ScrollViewer GetScrollViewer(DependencyObject depObj)
    {
      if (depObj is ScrollViewer)
      {
        return depObj as ScrollViewer;
      }

      for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
      {
        DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
        var result = GetScrollViewer(child);
        if (result != null)
          return result;
      }
      return null;
    }


    /// <summary>
    /// Adding drag scrolling with mouse
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnItemListPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
      // The scroll viewer is looked up again on every press rather than cached from an earlier
      // one.
      _listScrollViewer = GetScrollViewer(ItemList);
      if (_listScrollViewer == null) return;

      // Sometimes we want to click on the scrollbar. A press on any of its parts, such as the
      // thumb, leaves no scroll viewer, so the move handler does not drag-scroll.
      for (var source = e.OriginalSource as Visual; source != null; source = VisualTreeHelper.GetParent(source) as Visual)
      {
        if (source is ScrollBar)
        {
          _listScrollViewer = null;
          return;
        }
      }

      // The start point is in window coordinates, and clearing the flag makes the 5-pixel
      // threshold apply again to the new press.
      _scrollStartPoint = e.GetPosition(this);
      _scrollStartOffset = _listScrollViewer.VerticalOffset;
      _isScrolling = false;
    }

    private void OnItemListPreviewMouseMove(object sender, MouseEventArgs e)
    {
      if (e.LeftButton != MouseButtonState.Pressed || _listScrollViewer == null)
        return;

      var position = e.GetPosition(this);
      var verticalDrag = _scrollStartPoint.Y - position.Y;
      // Drag scrolling begins only after a 5-pixel move, then follows the pointer even if it comes
      // back within 5; starting at Y 300 with offset 40, moving to Y 280 gives a drag of 20 and an
      // offset of 60.
      if (Math.Abs(verticalDrag) > 5 || _isScrolling)
      {
        _isScrolling = true;
        _listScrollViewer.ScrollToVerticalOffset(_scrollStartOffset + verticalDrag);
        // Capturing the mouse keeps move events coming when the pointer leaves the list during a
        // drag.
        if (!ItemList.IsMouseCaptured)
          ItemList.CaptureMouse();
        // Marking the move handled stops the list from also treating it as a selection drag.
        e.Handled = true;
      }
    }

    private void OnItemListPreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
      // A press with no drag is left unhandled, so normal clicks and selection still work.
      if (_isScrolling)
      {
        ItemList.ReleaseMouseCapture();
        _isScrolling = false;
        e.Handled = true;
      }
    }

    /// <summary>
    /// Adding sorting to the list view headers
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
    {
      // original code from: https://docs.microsoft.com/en-us/dotnet/desktop-wpf/controls/how-to-sort-and-group-gridview-column-data
      GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;
      // Headers without a Tag, such as the filler header to the right of the columns, are ignored.
      if (headerClicked != null && headerClicked.Tag != null)
      {
        ListSortDirection direction;
        if (headerClicked != _lastHeaderClicked)
        {
          direction = ListSortDirection.Ascending;
        }
        else
        {
          // A second click on the same header reverses its direction.
          direction = _lastDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        }

        var sortBy = headerClicked.Tag.ToString();
        Sort(sortBy, direction);
        if (_lastHeaderClicked != null)
        {
          // The old indicator is cleared before the new one is set; when the same header is
          // clicked again, it is cleared and then set.
          SortIndicator.SetSortDirection(_lastHeaderClicked, null);
        }
        SortIndicator.SetSortDirection(headerClicked, direction);
        _lastHeaderClicked = headerClicked;
        _lastDirection = direction;
      }
    }

    private void Sort(string sortBy, ListSortDirection direction)
    {
      // The default view is the one the list displays, so sorting it reorders the visible items.
      ICollectionView view = CollectionViewSource.GetDefaultView(ItemList.ItemsSource);

      if (view == null)
        return;

      view.SortDescriptions.Clear();
      // IsSystemApp descending puts system apps (true) before the rest, and the chosen column
      // orders items within each group.
      view.SortDescriptions.Add(new SortDescription("IsSystemApp", ListSortDirection.Descending));
      view.SortDescriptions.Add(new SortDescription(sortBy, direction));

      // Indicate to the collection view to respond to property changes to maintain sort order
      if (view is ICollectionViewLiveShaping liveView && liveView.CanChangeLiveSorting)
      {
        liveView.LiveSortingProperties.Clear();
        liveView.LiveSortingProperties.Add("IsSystemApp");
        liveView.LiveSortingProperties.Add(sortBy);
        // Live sorting re-sorts items whose IsSystemApp or sort property changes without another
        // call here.
        liveView.IsLiveSorting = true;
      }

      // Refresh applies the new sort descriptions at once.
      view.Refresh();
    }

    private readonly HomeViewModel _viewModel;
    /// <summary>
    /// These baselines are fixed in the constructor and read only in OnClosing.
    /// </summary>
    private readonly double _windowWidthAtStart;
    private readonly double _windowHeightAtStart;
    private readonly double _windowTopAtStart;
    private readonly double _windowLeftAtStart;
    private readonly GeneralSettings _generalSettings;
    private Point _scrollStartPoint;
    private double _scrollStartOffset;
    private bool _isScrolling;
    /// <summary>
    /// This is null when the press landed on a scroll bar or no scroll viewer was found, and the
    /// move handler then does nothing.
    /// </summary>
    private ScrollViewer _listScrollViewer;
    /// <summary>
    /// The last header and direction decide whether the next click on a header sorts ascending or
    /// toggles.
    /// </summary>
    private GridViewColumnHeader _lastHeaderClicked;
    private ListSortDirection _lastDirection;
  }
}
