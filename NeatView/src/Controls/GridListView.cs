/*
 * Extends ListView with bound commands for selection changes, left double-clicks and middle-button
 * releases, each given the clicked row's DataContext, plus switches that suppress context menus or
 * clear the selection on clicks in empty space. Left-button handling is split across press and
 * release. Pressing an already selected row in Extended mode is swallowed, and the release then
 * narrows the selection to that row unless Ctrl or Shift is held. Header clicks sort the default
 * collection view of ItemsSource and swap arrow templates. Size or view changes give the first
 * three GridView columns proportional widths.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using MenuItem = NeatView.Misc.MenuItem;

namespace NeatView.Controls;

public class GridListView : ListView
{
	// Using a DependencyProperty as the backing store for SelectionChangedCommand.  This enables animation, styling, binding, etc...
	public static readonly DependencyProperty SelectionChangedCommandProperty = DependencyProperty.Register("SelectionChangedCommand", typeof(ICommand), typeof(GridListView), new PropertyMetadata(null));
	public static readonly DependencyProperty ItemDoubleClickCommandProperty = DependencyProperty.Register("ItemDoubleClickCommand", typeof(ICommand), typeof(GridListView), new PropertyMetadata(null));
	public static readonly DependencyProperty ItemWheelClickCommandProperty = DependencyProperty.Register("ItemWheelClickCommand", typeof(ICommand), typeof(GridListView), new PropertyMetadata(null));
    public static readonly DependencyProperty PreventItemContextMenuProperty = DependencyProperty.Register("PreventItemContextMenu", typeof(bool), typeof(GridListView), new PropertyMetadata(false));
    public static readonly DependencyProperty PreventContextMenuProperty = DependencyProperty.Register("PreventContextMenu", typeof(bool), typeof(GridListView), new PropertyMetadata(false));
    public static readonly DependencyProperty ClearSelectionOnClickProperty = DependencyProperty.Register("ClearSelectionOnClick", typeof(bool), typeof(GridListView), new PropertyMetadata(false));

    /// <summary>
    /// Gets or sets whether the context menu for the selected items
    /// should be entirely disabled or not.
    /// </summary>
    public bool PreventItemContextMenu
    {
        get => (bool) GetValue(PreventItemContextMenuProperty);
        set => SetValue(PreventItemContextMenuProperty, value);
    }

    /// <summary>
    /// Gets or sets whether the context menu for any
    /// item should be entirely disabled or not. Default is false.
    /// </summary>
    public bool PreventContextMenu
    {
        get => (bool) GetValue(PreventContextMenuProperty);
        set => SetValue(PreventContextMenuProperty, value);
    }

    /// <summary>
    /// Gets or sets whether to clear current selection on click
    /// into a "blank" part of the item list.
    /// </summary>
    public bool ClearSelectionOnClick
    {
	    get => (bool) GetValue(ClearSelectionOnClickProperty);
	    set => SetValue(ClearSelectionOnClickProperty, value);
    }

	static GridListView()
	{
		DefaultStyleKeyProperty.OverrideMetadata(typeof(GridListView), new FrameworkPropertyMetadata(typeof(GridListView)));
	}

	public GridListView()
	{
		// GridViewColumnHeader is a button, so its Click bubbles up here; the two-argument
		// AddHandler skips clicks already marked handled below.
		AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(this.GridViewColumnHeaderClickedHandler));

		this.SizeChanged += OnSizeChanged;

		this.ContextMenuOpening += OnContextMenuOpening;
	}

	public ICommand SelectionChangedCommand
	{
		get => (ICommand) GetValue(SelectionChangedCommandProperty);
		set => SetValue(SelectionChangedCommandProperty, value);
	}

	public ICommand ItemDoubleClickCommand
	{
		get => (ICommand) GetValue(ItemDoubleClickCommandProperty);
		set => SetValue(ItemDoubleClickCommandProperty, value);
	}

	public ICommand ItemWheelClickCommand
	{
		get => (ICommand) GetValue(ItemWheelClickCommandProperty);
		set => SetValue(ItemWheelClickCommandProperty, value);
	}

	#region Drag

	protected override void OnDragOver(DragEventArgs e)
	{
		base.OnDragOver(e);

		var scroll = Misc.GuiUtils.FindVisualChild<ScrollViewer>(this);
		if (scroll == null)
			return;

		// Same edge autoscroll as the tree view: within 60 px of the top or bottom, 20 px per
		// DragOver event.
		double threshold = 60.0;
		double y = e.GetPosition(this).Y;
		double scrollAmount = 20.0;

		if (y < threshold)
		{
			scroll.ScrollToVerticalOffset(scroll.VerticalOffset - scrollAmount);
		}
		else if (y > this.ActualHeight - threshold)
		{
			scroll.ScrollToVerticalOffset(scroll.VerticalOffset + scrollAmount);
		}
	}

	#endregion

	#region Clicks

	protected override void OnPreviewMouseDoubleClick(MouseButtonEventArgs e)
	{
		if (e.ChangedButton != MouseButton.Left)
			return;

		var container = Misc.GuiUtils.FindParent<ListViewItem>((DependencyObject) e.OriginalSource);
		if (container != null)
		{
			// Runs only for a double-click inside a row; double-clicks on empty space run nothing.
			ItemDoubleClickCommand?.Execute(container.DataContext);
		}

		base.OnPreviewMouseDoubleClick(e);
	}

	protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
	{
		if (e.ChangedButton == MouseButton.Middle)
		{
			var container =
				Misc.GuiUtils.FindParent<ListViewItem>((DependencyObject)e.OriginalSource);

			if (container != null)
			{
				ItemWheelClickCommand?.Execute(container.DataContext);
			}
		}

		base.OnPreviewMouseUp(e);
	}

	#endregion

	#region Selection and Context Menu

	protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
	{
		// Ctrl or Shift override current selection
		if (Keyboard.IsKeyDown(Key.LeftCtrl) ||
		    Keyboard.IsKeyDown(Key.RightCtrl) ||
		    Keyboard.IsKeyDown(Key.LeftShift) ||
		    Keyboard.IsKeyDown(Key.RightShift))
			return;

		var clickedItem = Misc.GuiUtils.FindParent<ListViewItem>((DependencyObject) e.OriginalSource);

		// Prevent deselection when clicking on an already selected item
		if (clickedItem != null && clickedItem.IsSelected && SelectionMode == SelectionMode.Extended)
		{
			// Handling the preview also marks the bubbling press handled, so the row keeps the
			// multi-selection on press; OnPreviewMouseLeftButtonUp narrows it on release.
			e.Handled = true;
		}
		// Clear selection if clicked outside of items (do not do that when
		// user just mis-clicks w/ right mouse button and wants to
		// see the context menu ...)
		else if (clickedItem == null && ClearSelectionOnClick)
		{
			// Multiple and Extended keep several items in SelectedItems, so those are cleared; in
			// Single mode clearing SelectedItem is enough.
			if (this.SelectionMode == SelectionMode.Multiple || this.SelectionMode == SelectionMode.Extended)
			{
				SelectedItems?.Clear();
			}
			else
			{
				SelectedItem = null;
			}
		}

		base.OnPreviewMouseLeftButtonDown(e);
	}

	private void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
	{
		var container =
			Misc.GuiUtils.FindParent<ListViewItem>(e.OriginalSource as FrameworkElement);

		if (container != null)
		{
			// Handling the event over a row with no menu also keeps the list's own menu from
			// appearing there.
			if (container.ContextMenu == null || PreventItemContextMenu)
			{
				e.Handled = true;
				return;
			}
		}

		if (PreventContextMenu)
		{
			e.Handled = true;
		}
	}

	protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
	{
		var clickedItem = Misc.GuiUtils.FindParent<ListViewItem>((DependencyObject) e.OriginalSource);

		// Restore selection if multiple items were selected and it deselected to one
		if (clickedItem != null && SelectedItems.Count > 1)
		{
			// Read before clearing, since SelectedIndex = -1 deselects the clicked row too. E.g.
			// rows A, B and C are selected and the button is released on B without modifiers: all
			// are cleared, then B alone is reselected. With Ctrl or Shift held, nothing is
			// cleared.
			var wasSelected = clickedItem.IsSelected;

			if (!Keyboard.IsKeyDown(Key.LeftCtrl) &&
			    !Keyboard.IsKeyDown(Key.RightCtrl) &&
			    !Keyboard.IsKeyDown(Key.LeftShift) &&
			    !Keyboard.IsKeyDown(Key.RightShift))
			{
				// if single item, deselect all others
				// in prep for restoring selection below
				SelectedIndex = -1;
			}

			if (wasSelected)
			{
				clickedItem.IsSelected = true;
			}
		}

		base.OnPreviewMouseLeftButtonUp(e);
	}

	#endregion

	public async System.Threading.Tasks.Task<ListViewItem> GetItemContainer(object dataContext)
	{
		if (ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated)
		{
			var tcs = new System.Threading.Tasks.TaskCompletionSource<object>();

			// Unsubscribes itself on the first ContainersGenerated status, so the task is
			// completed only once.
			void StatusChangedHandler(object sender, EventArgs e)
			{
				if (this.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
				{
					this.ItemContainerGenerator.StatusChanged -= StatusChangedHandler;
					tcs.SetResult(null);
				}
			}

			this.ItemContainerGenerator.StatusChanged += StatusChangedHandler;

			await tcs.Task;
		}

		// ContainerFromItem returns null when the item has no generated container, e.g. when it is
		// not in the list or is virtualized out of view.
		return (ListViewItem) ItemContainerGenerator.ContainerFromItem(dataContext);
	}

	protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
	{
		// Switching to a GridView after layout raises no SizeChanged, so widths are applied at
		// once; while ActualWidth is still 0, the first SizeChanged applies them.
		if (e.Property == ViewProperty &&
		    View is GridView gridView &&
		    ActualWidth != 0)
		{
			OnSizeChanged(this, null);
		}

		base.OnPropertyChanged(e);
	}

	protected override void OnSelectionChanged(SelectionChangedEventArgs e)
	{
		// The command receives the SelectionChangedEventArgs themselves, before the base class
		// raises SelectionChanged.
		SelectionChangedCommand?.Execute(e);
		base.OnSelectionChanged(e);
	}

	#region Auto-sort and auto-width for proportional columns

	/// <summary>
	/// The last sorted header and its direction together choose the next direction.
	/// </summary>
	private ListSortDirection _lastDirection;
	private GridViewColumnHeader _lastHeaderClicked;
	private bool _updatingColumnWidths;

	private void GridViewColumnHeaderClickedHandler(object sender, RoutedEventArgs e)
	{
		if (e.OriginalSource is GridViewColumnHeader headerClicked &&
		    headerClicked.Role != GridViewColumnHeaderRole.Padding)
		{
			// A new header starts ascending and the same header toggles: Name gives ascending,
			// Name again descending, then Size ascending.
			var direction = headerClicked != _lastHeaderClicked ? ListSortDirection.Ascending
				: _lastDirection == ListSortDirection.Ascending ? ListSortDirection.Descending
				: ListSortDirection.Ascending;

			var column = (CustomGridViewColumn) headerClicked.Column;
			// Columns without a SortMember are not sortable, and the sort state is left unchanged.
			if (column == null || column.SortMember == null)
			{
				return;
			}
			var sortBy = column.SortMember as string;

			Sort(sortBy, direction);

			if (direction == ListSortDirection.Ascending)
			{
				// Arrow templates come from this control's own Resources; a missing key leaves the
				// header with a null template.
				headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowUp"] as DataTemplate;
			}
			else
			{
				headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowDown"] as DataTemplate;
			}

			// Remove arrow from previously sorted header
			if (_lastHeaderClicked != null && _lastHeaderClicked != headerClicked)
			{
				_lastHeaderClicked.Column.HeaderTemplate = null;
			}

			_lastHeaderClicked = headerClicked;
			_lastDirection = direction;
		}
	}

	private void OnSizeChanged(object sender, SizeChangedEventArgs sizeChangedEventArgs)
	{
		var view = View as GridView;
		if (view == null)
			return;

		if (_updatingColumnWidths)
			return;

		// Hack to achieve proportional column width
		var c1 = ActualWidth - 300;
		var c2 = 150d;
		var c3 = 150d;

		// First column takes the width minus 300 and the next two take 150 each, so 800 wide gives
		// 500, 150, 150. Below 500 the first takes everything and the others drop to 0, so 450
		// gives 450, 0, 0. Only as many of the first three columns as exist are set.
		var desiredWidths = new double[] {c1, c2, c3};

		if (ActualWidth < 500)
		{
			desiredWidths = new[] {ActualWidth, 0d, 0d};
		}

		// Guards against a nested call while column widths are being written.
		_updatingColumnWidths = true;
		try
		{
			for (var i = 0; i < desiredWidths.Length && i < view.Columns.Count; i++)
			{
				var current = view.Columns[i].Width;
				// Writes only when a column is auto-sized (NaN) or off by more than half a pixel,
				// avoiding extra layout passes on tiny size changes.
				if (double.IsNaN(current) || Math.Abs(current - desiredWidths[i]) > 0.5)
				{
					view.Columns[i].Width = desiredWidths[i];
				}
			}
		}
		finally
		{
			_updatingColumnWidths = false;
		}
	}

	private void Sort(string sortBy, ListSortDirection direction)
	{
		// Sorting uses the shared default view of ItemsSource, so other controls bound to that
		// collection see the same order; any earlier sort is replaced by this single description.
		var dataView = CollectionViewSource.GetDefaultView(ItemsSource);
		if (dataView != null)
		{
			dataView.SortDescriptions.Clear();
			var sortDescription = new SortDescription(sortBy, direction);
			dataView.SortDescriptions.Add(sortDescription);
			dataView.Refresh();
		}
	}

	#endregion
}
