/*
 * Drives a drop-down menu panel that opens over its window, in either a standard layout or a wider
 * launcher layout chosen by the bound model. Open builds the panel's content, shows a
 * click-catching backdrop and animates the panel in. Close hides the panel and resets the search,
 * tab rows and highlight, and deactivating the host window also closes it. In the standard layout
 * the panel can list the open tabs from the shared tabs manager, filtered by a search box and
 * navigated by keyboard, plus a count of recently closed tabs. Rows with children and the recently
 * closed row open a single side flyout, tracked by its anchor button.
 */
using NeatView.Controls;
using NeatView.Controls.TabsControl;
using NeatView.Misc;
using NeatView.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace NeatView.Views;

public partial class DropdownMainMenu : UserControl
{
    /// <summary>
    /// Space kept below the panel when its maximum height is derived from the control's height.
    /// </summary>
    private const double PanelGap = 8;

    /// <summary>
    /// Row highlighted by search or arrow keys, and the one Enter activates; null when no row is
    /// highlighted.
    /// </summary>
    private DropdownMenuTabRow _highlighted;
    /// <summary>
    /// Button whose flyout is open, or null when no flyout is shown; it also serves as the
    /// open-flyout flag for Escape and outside clicks.
    /// </summary>
    private Button _flyoutAnchor;
    /// <summary>
    /// Window whose Deactivated event is hooked while loaded, kept so the handler can be removed on
    /// unload.
    /// </summary>
    private Window _window;
    /// <summary>
    /// Rows for every open tab, rebuilt on each open; the filter copies the matching ones into
    /// _visibleTabs.
    /// </summary>
    private List<DropdownMenuTabRow> _allTabs = new List<DropdownMenuTabRow>();

    public DropdownMainMenu()
    {
        InitializeComponent();
        // The list binds to the filtered collection once, so later filtering only changes that
        // collection's contents.
        TabsList.ItemsSource = _visibleTabs;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Changing the model rebinds the inner root element's data context to the new model.
    /// </summary>
    public static readonly DependencyProperty ModelProperty =
        DependencyProperty.Register(nameof(Model), typeof(DropdownMenuModel), typeof(DropdownMainMenu),
            new PropertyMetadata(null, (o, e) => ((DropdownMainMenu)o).Root.DataContext = e.NewValue));

    public DropdownMenuModel Model
    {
        get => (DropdownMenuModel)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    /// <summary>
    /// Read-only to callers: only Open and Close change it, through the private key.
    /// </summary>
    private static readonly DependencyPropertyKey IsMenuOpenPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(IsMenuOpen), typeof(bool), typeof(DropdownMainMenu),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsMenuOpenProperty = IsMenuOpenPropertyKey.DependencyProperty;

    public bool IsMenuOpen
    {
        get => (bool)GetValue(IsMenuOpenProperty);
        private set => SetValue(IsMenuOpenPropertyKey, value);
    }

    /// <summary>
    /// False when no model is set, so the standard layout is the default.
    /// </summary>
    private bool IsLauncher => Model?.Layout == DropdownMenuLayout.Launcher;

    /// <summary>
    /// Tabs are listed only when the model asks for them and the launcher layout is not in use.
    /// </summary>
    private bool ShowsTabs => Model?.ShowTabs == true && !IsLauncher;

    public void Open()
    {
        // A second open is ignored, so rows are not rebuilt and animations are not restarted.
        if (IsMenuOpen)
        {
            return;
        }

        IsMenuOpen = true;

        var window = Window.GetWindow(this);
        // Only these two window types expose a popup overlay; any other window skips hiding
        // popups.
        var popupOverlay = (window as TabbedWindow)?.PopupOverlay ?? (window as PlainWindow)?.PopupOverlay;
        popupOverlay?.HideAll();

        ApplyLayout();

        if (ShowsTabs)
        {
            BuildTabRows();
            UpdateClosedTabsRow();
        }

        // Caps the panel height at the control height minus the panel's top margin and the gap,
        // never under 240; e.g. a 600 high control with a 40 top margin gives 552, while a 200
        // high one still gets 240.
        PanelRoot.MaxHeight = Math.Max(240d, ActualHeight - PanelRoot.Margin.Top - PanelGap);

        Catcher.Visibility = Visibility.Visible;
        PanelRoot.Visibility = Visibility.Visible;
        // The panel fades in over 120 ms while it slides down 6 pixels and the chevron turns half
        // a turn over 160 ms.
        Animate(PanelRoot, OpacityProperty, 0d, 1d, 120);
        Animate(PanelOffset, TranslateTransform.YProperty, -6d, 0d, 160);
        Animate(ChevronRotation, RotateTransform.AngleProperty, 0d, 180d, 160);

        // Focus is deferred to input priority so the just-shown elements can take it; the check
        // skips this step if the menu closed in the meantime.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!IsMenuOpen)
            {
                return;
            }
            if (ShowsTabs)
            {
                Keyboard.Focus(SearchBox);
            }
            else
            {
                PanelRoot.Focus();
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Switches between the standard layout and the launcher layout the model asks for. The
    /// launcher is wider, never shows tabs, and splits its items into plain rows and sections.
    /// </summary>
    private void ApplyLayout()
    {
        var launcher = IsLauncher;
        StandardLayout.Visibility = launcher ? Visibility.Collapsed : Visibility.Visible;
        LauncherLayout.Visibility = launcher ? Visibility.Visible : Visibility.Collapsed;
        PanelRoot.Width = launcher ? 400d : 360d;

        if (!launcher)
        {
            return;
        }

        // Entries that are not menu items are dropped, and a missing list gives empty launcher
        // rows and sections.
        var items = Model.PrimaryItems?.OfType<global::NeatView.Misc.MenuItem>().ToList()
                    ?? new List<global::NeatView.Misc.MenuItem>();
        // Items without children become plain rows; items with children become sections.
        LauncherRows.ItemsSource = items.Where(i => !i.HasItems).ToList();
        LauncherSections.ItemsSource = items.Where(i => i.HasItems).ToList();
    }

    public void Close()
    {
        if (!IsMenuOpen)
        {
            return;
        }

        // Cleared before the search box is emptied, so the text-change handler does not refilter a
        // list that is about to be discarded.
        IsMenuOpen = false;
        CloseFlyout();

        Catcher.Visibility = Visibility.Collapsed;
        PanelRoot.Visibility = Visibility.Collapsed;
        // Only the chevron animates back; the panel hides at once.
        Animate(ChevronRotation, RotateTransform.AngleProperty, 180d, 0d, 160);

        SearchBox.Text = string.Empty;
        _visibleTabs.Clear();
        _allTabs = new List<DropdownMenuTabRow>();
        _highlighted = null;
    }

    #region Layout

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Hooked on load and unhooked on unload, so deactivating the window closes the menu only
        // while this control is in the tree.
        _window = Window.GetWindow(this);
        if (_window != null)
        {
            _window.Deactivated += OnWindowDeactivated;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_window != null)
        {
            _window.Deactivated -= OnWindowDeactivated;
        }
        _window = null;
    }

    /// <summary>
    /// Switching to another window closes the menu.
    /// </summary>
    private void OnWindowDeactivated(object sender, EventArgs e) => Close();

    #endregion

    #region Opening and closing

    private void OnMenuButtonClick(object sender, RoutedEventArgs e)
    {
        if (IsMenuOpen)
        {
            Close();
        }
        else
        {
            Open();
        }
    }

    /// <summary>
    /// Clicking anywhere outside the panel closes the menu and swallows the click.
    /// </summary>
    private void OnCatcherMouseDown(object sender, MouseButtonEventArgs e)
    {
        Close();
        e.Handled = true;
    }

    /// <summary>
    /// Buttons wired to this handler close the menu when clicked.
    /// </summary>
    private void OnCloseAfterClick(object sender, RoutedEventArgs e) => Close();

    #endregion

    #region Flat-menu rows

    private void OnMenuItemClick(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        // Read before Close, which empties the flyout's list and disconnects its rows.
        var menuItem = button.DataContext as global::NeatView.Misc.MenuItem;
        // Items with children open a flyout; any other item closes the menu and runs its command.
        if (menuItem?.HasItems == true)
        {
            // Clicking the same item again closes its flyout, because ToggleFlyout compares
            // anchors.
            ToggleFlyout(button, menuItem.Items, null);
        }
        else
        {
            Close();
            // The item's own command runs once the menu has closed.
            if (menuItem?.Command?.CanExecute(menuItem.CommandParameter) == true)
            {
                menuItem.Command.Execute(menuItem.CommandParameter);
            }
        }
    }

    #endregion

    #region Tabs list

    private void BuildTabRows()
    {
        var tabsManager = TabsControlManager.Instance;
        var current = tabsManager.SelectedTab;
        // Rows snapshot the manager's tabs, and only the tab that is reference-equal to the
        // selected one is marked as current.
        _allTabs = tabsManager.Tabs.Select(t => new DropdownMenuTabRow(t, ReferenceEquals(t, current))).ToList();
        // Shows the total number of tabs, not the filtered count.
        TabCount.Text = _allTabs.Count.ToString();
        // Filters with whatever text the search box holds, which Close leaves empty.
        ApplyFilter();
    }

    private void OnTabRowClick(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is DropdownMenuTabRow row)
        {
            Activate(row);
        }
    }

    private void Activate(DropdownMenuTabRow row)
    {
        // The row is passed in, so Close clearing the lists does not lose the tab to select.
        Close();
        TabsControlManager.Instance.Select(row.Tab);
    }

    /// <summary>
    /// Tab rows currently shown and used as the list's items source; always the matching subset of
    /// _allTabs, in the same order.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<DropdownMenuTabRow> _visibleTabs =
        new System.Collections.ObjectModel.ObservableCollection<DropdownMenuTabRow>();

    #endregion

    #region Recently closed

    private void UpdateClosedTabsRow()
    {
        var count = TabsControlManager.Instance.ClosedTabs.Count;
        ClosedCount.Text = count.ToString();
        // With no closed tabs the row is disabled, so no click on it can open the flyout.
        RecentlyClosedRow.IsEnabled = count > 0;
    }

    private void OnClosedTabRowClick(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not DropdownMenuClosedTabRow row)
        {
            return;
        }

        Close();
        TabsControlManager.Instance.ReopenClosedTab(row.ClosedTab);
    }

    private void OnRecentlyClosedClick(object sender, RoutedEventArgs e)
    {
        // Rows are built fresh on each click from the manager's closed-tab list; an empty list
        // opens nothing.
        var rows = TabsControlManager.Instance.ClosedTabs.Select(c => new DropdownMenuClosedTabRow(c)).ToList();
        if (rows.Count == 0)
        {
            return;
        }
        // No menu items are passed, so the flyout shows only the closed-tab list.
        ToggleFlyout(RecentlyClosedRow, null, rows);
    }

    #endregion

    #region Search and highlight

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // Hidden rather than Collapsed keeps the placeholder's layout space while text is typed.
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
            ? Visibility.Visible
            : Visibility.Hidden;

        // Text changes while the menu is closed, such as the reset in Close, do not refilter.
        if (IsMenuOpen)
        {
            ApplyFilter();
        }
    }

    private void ApplyFilter()
    {
        // The query is trimmed, so text made only of spaces counts as no query.
        var query = SearchBox.Text?.Trim();
        var filtering = !string.IsNullOrEmpty(query);

        _visibleTabs.Clear();
        foreach (var row in _allTabs)
        {
            row.IsHighlighted = false;
            // Case-insensitive substring match on the tab title, with a null title treated as
            // empty; e.g. the query " inb " trims to "inb" and keeps a tab titled "Inbox".
            if (filtering && (row.Tab.Title ?? string.Empty)
                    .IndexOf(query, StringComparison.CurrentCultureIgnoreCase) < 0)
            {
                continue;
            }
            _visibleTabs.Add(row);
        }

        // Searching moves the highlight to the first match; with no query nothing is highlighted.
        SetHighlight(filtering ? _visibleTabs.FirstOrDefault() : null);

        // The no-matches note shows only when tabs exist but none match; with no tabs at all,
        // neither the note nor the list is shown.
        NoMatches.Visibility = _visibleTabs.Count == 0 && _allTabs.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        TabsScroller.Visibility = _visibleTabs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetHighlight(DropdownMenuTabRow row)
    {
        // Clears the previous row first, so this path leaves at most one row highlighted.
        if (_highlighted != null)
        {
            _highlighted.IsHighlighted = false;
        }
        _highlighted = row;

        if (row == null)
        {
            return;
        }

        row.IsHighlighted = true;

        // When no container has been generated for the row, scrolling it into view is skipped.
        if (TabsList.ItemContainerGenerator.ContainerFromItem(row) is FrameworkElement container)
        {
            container.BringIntoView();
        }
    }

    private void MoveHighlight(int step)
    {
        if (_visibleTabs.Count == 0)
        {
            return;
        }

        // With no highlight, Down starts before the first row and Up starts after the last, so the
        // first press lands on the first or the last row.
        var index = _highlighted == null
            ? (step > 0 ? -1 : _visibleTabs.Count)
            : _visibleTabs.IndexOf(_highlighted);

        // Clamped, not wrapped: with 3 rows and row 2 highlighted, Down gives min(2, 3) = 2 and
        // the highlight stays put.
        var target = Math.Max(0, Math.Min(_visibleTabs.Count - 1, index + step));
        SetHighlight(_visibleTabs[target]);
    }

    private void OnRootPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!IsMenuOpen)
        {
            return;
        }

        // Preview handling sees keys before the focused search box, so arrows, Enter and Escape
        // drive the menu while the user types.
        switch (e.Key)
        {
            case Key.Escape:
                // One step at a time: Escape closes an open flyout before it closes the menu itself.
                if (_flyoutAnchor != null)
                {
                    CloseFlyout();
                }
                else
                {
                    Close();
                }
                e.Handled = true;
                break;
            case Key.Down:
                // Without a tab list, the arrow keys are left unhandled.
                if (ShowsTabs)
                {
                    MoveHighlight(1);
                    e.Handled = true;
                }
                break;
            case Key.Up:
                if (ShowsTabs)
                {
                    MoveHighlight(-1);
                    e.Handled = true;
                }
                break;
            case Key.Enter:
                // Enter does nothing unless a row is highlighted, for example after a query is
                // typed or an arrow key is pressed.
                if (_highlighted != null)
                {
                    Activate(_highlighted);
                    e.Handled = true;
                }
                break;
        }
    }

    #endregion

    #region Flyout

    /// <summary>
    /// Attached boolean flags registered on this control with a default of false, each with a
    /// Get/Set pair for use from XAML.
    /// </summary>
    public static readonly DependencyProperty IsCurrentRowProperty =
        DependencyProperty.RegisterAttached("IsCurrentRow", typeof(bool), typeof(DropdownMainMenu),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsHighlightedRowProperty =
        DependencyProperty.RegisterAttached("IsHighlightedRow", typeof(bool), typeof(DropdownMainMenu),
            new PropertyMetadata(false));

    public static bool GetIsCurrentRow(DependencyObject element) =>
        (bool)element.GetValue(IsCurrentRowProperty);

    public static void SetIsCurrentRow(DependencyObject element, bool value) =>
        element.SetValue(IsCurrentRowProperty, value);

    public static bool GetIsHighlightedRow(DependencyObject element) =>
        (bool)element.GetValue(IsHighlightedRowProperty);

    public static void SetIsHighlightedRow(DependencyObject element, bool value) =>
        element.SetValue(IsHighlightedRowProperty, value);

    private void OnPanelPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_flyoutAnchor == null)
        {
            return;
        }

        // Presses on the anchor itself are left alone; closing here would let the anchor's click
        // handler find no open flyout and reopen it.
        if (e.OriginalSource is DependencyObject source && IsInside(source, _flyoutAnchor))
        {
            return;
        }

        // Any other press inside the panel dismisses the flyout and still reaches its target.
        CloseFlyout();
    }

    private void ToggleFlyout(Button anchor, IEnumerable menuItems, IEnumerable closedTabs)
    {
        // A second click on the same anchor closes its flyout.
        if (ReferenceEquals(_flyoutAnchor, anchor))
        {
            CloseFlyout();
            return;
        }

        // Only one flyout is open at a time, so a different anchor first closes the current one.
        CloseFlyout();

        FlyoutMenuList.ItemsSource = menuItems;
        FlyoutMenuList.Visibility = menuItems != null ? Visibility.Visible : Visibility.Collapsed;
        FlyoutClosedList.ItemsSource = closedTabs;
        FlyoutClosedList.Visibility = closedTabs != null ? Visibility.Visible : Visibility.Collapsed;

        FlyoutRoot.Visibility = Visibility.Visible;
        // Forces a layout pass so the flyout's ActualHeight is known for the placement below.
        FlyoutRoot.UpdateLayout();

        var anchorTop = anchor.TranslatePoint(new Point(0d, 0d), Root).Y;
        var left = PanelRoot.Margin.Left + PanelRoot.ActualWidth + 4d;
        // Places the flyout 7 above the anchor's top, limited to 8 from the root's bottom and then
        // from its top, with the top limit applied last; e.g. anchor top 300, root 500, flyout 250
        // gives min(293, 242) = 242.
        var top = Math.Max(8d, Math.Min(anchorTop - 7d, Root.ActualHeight - FlyoutRoot.ActualHeight - 8d));
        FlyoutRoot.Margin = new Thickness(left, top, 0d, 0d);

        // The Tag marks the anchor as open, and CloseFlyout clears it.
        anchor.Tag = "Open";
        _flyoutAnchor = anchor;
    }

    private void CloseFlyout()
    {
        // Also works with no flyout open; it then only collapses the flyout and drops both item
        // sources.
        if (_flyoutAnchor != null)
        {
            _flyoutAnchor.Tag = null;
        }
        _flyoutAnchor = null;

        FlyoutRoot.Visibility = Visibility.Collapsed;
        FlyoutMenuList.ItemsSource = null;
        FlyoutClosedList.ItemsSource = null;
    }

    #endregion

    #region Shared helpers

    private static bool IsInside(DependencyObject element, DependencyObject ancestor)
    {
        while (element != null)
        {
            if (ReferenceEquals(element, ancestor))
            {
                return true;
            }
            // Climbs visual parents for visuals and logical parents otherwise, so presses on
            // non-visual content elements still resolve to their owners.
            element = element is Visual
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }
        return false;
    }

    private static void Animate(IAnimatable target, DependencyProperty property, double from, double to, int milliseconds)
    {
        // Each call starts a new eased-out animation on the property from the given start value,
        // replacing any animation already running on it.
        target.BeginAnimation(property, new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(milliseconds))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }

    #endregion
}
