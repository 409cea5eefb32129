/*
 * Extends TreeView so that item clicks run bound commands and right-clicks build a per-item
 * context menu on demand. Releasing the left button runs ItemClickCommand and pressing the middle
 * button runs ItemWheelClickCommand, each with the clicked item's DataContext. Clicks on expander
 * toggles, buttons and menu items are skipped. A right-button press asks ItemContextMenuCallback
 * for entries and attaches a fresh menu to the item's template. During drags the view scrolls near
 * its edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using NeatView.Misc;
using MenuItem = NeatView.Misc.MenuItem;

namespace NeatView.Controls;

public class EnhancedTreeView : TreeView
{
	/// <summary>
	/// Called on each right-button press with the item under the pointer; a null or empty result
	/// means no menu, and with no callback set right-clicks are left alone.
	/// </summary>
	public Func<TreeViewItem, List<MenuItem>> ItemContextMenuCallback;
	public static readonly DependencyProperty ItemClickCommandProperty = DependencyProperty.Register("ItemClickCommand", typeof(ICommand), typeof(EnhancedTreeView), new PropertyMetadata(null));
	public static readonly DependencyProperty ItemWheelClickCommandProperty = DependencyProperty.Register("ItemWheelClickCommand", typeof(ICommand), typeof(EnhancedTreeView), new PropertyMetadata(null));
	/// <summary>
	/// Attached flag set to true on a tree item while its context menu is open and back to false
	/// when it closes.
	/// </summary>
	public static readonly DependencyProperty HighlightTreeItemProperty = DependencyProperty.RegisterAttached("HighlightTreeItem", typeof(bool), typeof(EnhancedTreeView), new PropertyMetadata(false));

	public ICommand ItemClickCommand
	{
		get => (ICommand) GetValue(ItemClickCommandProperty);
		set => SetValue(ItemClickCommandProperty, value);
	}

	public ICommand ItemWheelClickCommand
	{
		get => (ICommand) GetValue(ItemWheelClickCommandProperty);
		set => SetValue(ItemWheelClickCommandProperty, value);
	}

	public static void SetHighlightTreeItem(DependencyObject element, bool value) => element.SetValue(HighlightTreeItemProperty, value);
	public static bool GetHighlightTreeItem(DependencyObject element) => (bool) element.GetValue(HighlightTreeItemProperty);

	/// <summary>
	/// Returns null instead of throwing if the visual-tree walk fails, so callers must check for
	/// null.
	/// </summary>
	public List<TreeViewItem> GetCurrentItems()
	{
		try
		{
			return FindTreeViewItems(this);
		}
		catch
		{
			return null;
		}
	}
	#region Drag

	protected override void OnDragOver(DragEventArgs e)
	{
		base.OnDragOver(e);

		var scroll = Misc.GuiUtils.FindVisualChild<ScrollViewer>(this);
		if (scroll == null)
			return;

		// Within 60 px of the top or bottom edge each DragOver event scrolls 20 px; e.g. with
		// ActualHeight 400, a pointer at y=350 is past 340 and scrolls down.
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

	protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
	{
		if (e.ChangedButton == MouseButton.Middle)
		{
			if (e.OriginalSource is ToggleButton)
				return;

			if (OriginatesFromInlineActionWidget(e))
				return;

			var container =
				Misc.GuiUtils.FindParent<TreeViewItem>((DependencyObject)e.OriginalSource);

			if (container != null)
			{
				// Marking the press handled keeps the middle click from reaching the item's own
				// handlers.
				ItemWheelClickCommand?.Execute(container.DataContext);
				e.Handled = true;
			}

			return;
		}

		if (e.ChangedButton != MouseButton.Right)
			return;

		if (e.OriginalSource is ToggleButton)
			return;

		if (ItemContextMenuCallback == null)
			return;

		var treeViewItem = Misc.GuiUtils.FindParent<TreeViewItem>((DependencyObject) e.OriginalSource);

		if (treeViewItem != null)
		{
			// The menu is rebuilt on every right-button press, so it reflects the item's current
			// state, and is attached on press so it is in place when WPF opens it.
			var itemList = ItemContextMenuCallback.Invoke(treeViewItem);

			// No context menu if empty
			if (itemList == null || !itemList.Any())
			{
				// Clears a menu left from an earlier right-click so this item shows none.
				if (treeViewItem.Template?.FindName("Container", treeViewItem) is Grid emptyGrid)
					emptyGrid.ContextMenu = null;
				return;
			}

			var cm = new ContextMenu();

			cm.Opened += (_, __) =>
			{
				treeViewItem.SetValue(EnhancedTreeView.HighlightTreeItemProperty, true);
			};
			cm.Closed += (_, __) =>
			{
				treeViewItem.SetValue(EnhancedTreeView.HighlightTreeItemProperty, false);
			};

			foreach (var item in itemList)
			{
				cm.Items.Add(item);
			}

			// The menu is attached only if the item's template has a Grid named Container.
			if (treeViewItem.Template.FindName("Container", treeViewItem) is Grid grid)
			{
				grid.ContextMenu = cm;
			}
		}

		base.OnPreviewMouseDown(e);
	}

	protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
	{
		if (e.ChangedButton != MouseButton.Left)
			return;

		if (e.OriginalSource is ToggleButton)
			return;

		// A left release inside a button or menu item on the row belongs to that widget and is not
		// an item click.
		if (OriginatesFromInlineActionWidget(e))
			return;

		var container =
			Misc.GuiUtils.FindParent<TreeViewItem>((DependencyObject) e.OriginalSource);

		if (container != null)
		{
			ItemClickCommand?.Execute(container.DataContext);
		}

		base.OnPreviewMouseUp(e);
	}

	private static bool OriginatesFromInlineActionWidget(RoutedEventArgs e)
	{
		if (e.OriginalSource is not DependencyObject originalSource)
			return false;

		return Misc.GuiUtils.FindParent<ButtonBase>(originalSource) != null
		       || Misc.GuiUtils.FindParent<System.Windows.Controls.MenuItem>(originalSource) != null;
	}

	/// <summary>
	/// Depth-first walk adding each TreeViewItem before its descendants, so parents precede
	/// children; only containers present in the visual tree are found.
	/// </summary>
	private static List<TreeViewItem> FindTreeViewItems(Visual @this)
	{
		if (@this == null)
			return null;

		List<TreeViewItem> items = new();
		var childrenCount = VisualTreeHelper.GetChildrenCount(@this);

		for (int i = 0; i < childrenCount; i++)
		{
			var v = VisualTreeHelper.GetChild(@this, i) as Visual;
			if (v is TreeViewItem item)
			{
				items.Add(item);
			}

			var temp = FindTreeViewItems(v);
			foreach (var n in temp)
			{
				items.Add(n);
			}
		}

		return items;
	}
	#endregion
}
