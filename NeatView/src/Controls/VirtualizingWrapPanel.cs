/*
 * Lays out equal-size item containers in rows that wrap by width, and provides vertical scrolling
 * through IScrollInfo while creating containers only for items near the viewport. Each measure
 * pass works out how many items fit per row, clamps the vertical offset, and picks an index range
 * covering the visible rows plus a small margin. It then recycles and removes containers outside
 * that range, and generates or reuses containers inside it, tagging each with its item index
 * through a private attached property. Arrange places every tagged container from that index minus
 * the current offsets. Scroll methods only store a clamped offset and invalidate measure, so the
 * realized set is rebuilt on the next layout pass.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using NeatView.Misc;

namespace NeatView.Controls
{
	public class VirtualizingWrapPanel : VirtualizingPanel, IScrollInfo
	{
		/// <summary>
		/// Defaults to 1.0; a change to either dimension only invalidates measure, so rows and the
		/// realized range are recomputed on the next pass.
		/// </summary>
		public static readonly DependencyProperty ItemWidthProperty = DependencyProperty.Register("ItemWidth", typeof(double), typeof(VirtualizingWrapPanel), new PropertyMetadata(1.0, HandleItemDimensionChanged));

		public static readonly DependencyProperty ItemHeightProperty = DependencyProperty.Register("ItemHeight", typeof(double), typeof(VirtualizingWrapPanel), new PropertyMetadata(1.0, HandleItemDimensionChanged));

		/// <summary>
		/// Holds the item index a container currently shows; -1 means it is unassigned and
		/// RemoveRedundantChildren will remove it.
		/// </summary>
		private static readonly DependencyProperty VirtualItemIndexProperty = DependencyProperty.RegisterAttached("VirtualItemIndex", typeof(int), typeof(VirtualizingWrapPanel), new PropertyMetadata(-1));

		private const double ScrollLineAmount = 16.0;
		/// <summary>
		/// Width always equals the last available width, and height comes from the row count, so
		/// the horizontal scroll range is zero after a measure.
		/// </summary>
		private Size _extentSize;

		/// <summary>
		/// Set for the length of MeasureCore; while it is true, SetHorizontalOffset and
		/// SetVerticalOffset drop their calls, so children that ask to scroll during generation
		/// cannot change the offset mid-pass.
		/// </summary>
		private bool _isInMeasure;

		private ItemsControl _itemsControl;

		private IRecyclingItemContainerGenerator _itemsGenerator;

		/// <summary>
		/// X is the horizontal and Y the vertical scroll position, in pixels of content space.
		/// </summary>
		private Point _offset;

		/// <summary>
		/// The size last passed to measure; it stays empty until a measure runs with an owner, and
		/// the index-based scroll helpers return early while it is empty.
		/// </summary>
		private Size _viewportSize;

		public VirtualizingWrapPanel()
		{
			// In design mode Initialize never runs, so _itemsControl stays null and
			// MeasureOverride just returns the available size.
			if (!DesignerProperties.GetIsInDesignMode(this))
			{
				Dispatcher.BeginInvoke(new Action(Initialize));
			}
		}

		public double ItemHeight
		{
			get
			{
				return (double)GetValue(ItemHeightProperty);
			}
			set
			{
				SetValue(ItemHeightProperty, value);
			}
		}

		public double ItemWidth
		{
			get
			{
				return (double)GetValue(ItemWidthProperty);
			}
			set
			{
				SetValue(ItemWidthProperty, value);
			}
		}

		/// <summary>
		/// Centres the row of the item vertically. With ItemHeight 100, a 450×300 viewport and
		/// ItemWidth 100, there are 4 items per row, so index 10 is in row 2: 200 − 150 + 50 = 100.
		/// The result is clamped to [0, ExtentHeight − ViewportHeight]. Moves of one pixel or less
		/// are skipped.
		/// </summary>
		public void ScrollToIndex(int itemIndex)
		{
			if (_itemsControl == null || itemIndex < 0 || itemIndex >= _itemsControl.Items.Count)
			{
				return;
			}
			if (_viewportSize.Height <= 0.0 || _viewportSize.Width <= 0.0)
			{
				return;
			}
			ExtentInfo extentInfo = GetExtentInfo(_viewportSize, ItemHeight);
			if (extentInfo.ItemsPerLine <= 0)
			{
				return;
			}
			double targetOffset = (double)(itemIndex / extentInfo.ItemsPerLine) * ItemHeight - _viewportSize.Height / 2.0 + ItemHeight / 2.0;
			double maxOffset = Math.Max(0.0, ExtentHeight - ViewportHeight);
			targetOffset = Math.Max(0.0, Math.Min(targetOffset, maxOffset));
			if (Math.Abs(VerticalOffset - targetOffset) > 1.0)
			{
				SetVerticalOffset(targetOffset);
				InvalidateMeasure();
				InvalidateScrollInfo();
				ScrollOwner?.InvalidateScrollInfo();
			}
		}

		/// <summary>
		/// Finds the item by Items.IndexOf; an item not in the collection leaves the offset
		/// unchanged.
		/// </summary>
		public void ScrollToItem(object item)
		{
			if (_itemsControl == null || item == null)
			{
				return;
			}
			int index = _itemsControl.Items.IndexOf(item);
			if (index >= 0)
			{
				ScrollToIndex(index);
			}
		}

		/// <summary>
		/// Returns the bounds in content space, without subtracting offsets; with 4 items per row,
		/// index 10 gives (200, 200, 100, 100).
		/// </summary>
		public Rect GetItemBounds(int itemIndex)
		{
			if (_itemsControl == null || itemIndex < 0 || itemIndex >= _itemsControl.Items.Count)
			{
				return Rect.Empty;
			}
			ExtentInfo extentInfo = GetExtentInfo(_viewportSize, ItemHeight);
			if (extentInfo.ItemsPerLine <= 0)
			{
				return Rect.Empty;
			}
			int line = itemIndex / extentInfo.ItemsPerLine;
			double x = (double)(itemIndex % extentInfo.ItemsPerLine) * ItemWidth;
			double y = (double)line * ItemHeight;
			return new Rect(x, y, ItemWidth, ItemHeight);
		}

		/// <summary>
		/// Scrolls as little as possible. When an item is larger than the viewport, its left or top
		/// edge wins because those checks come first.
		/// </summary>
		public void BringItemIntoView(int itemIndex)
		{
			Rect itemBounds = GetItemBounds(itemIndex);
			if (itemBounds.IsEmpty)
			{
				return;
			}
			Rect viewport = new Rect(HorizontalOffset, VerticalOffset, ViewportWidth, ViewportHeight);
			if (viewport.Contains(itemBounds))
			{
				return;
			}
			double newHorizontalOffset = HorizontalOffset;
			double newVerticalOffset = VerticalOffset;
			if (itemBounds.Left < viewport.Left)
			{
				newHorizontalOffset = itemBounds.Left;
			}
			else if (itemBounds.Right > viewport.Right)
			{
				newHorizontalOffset = itemBounds.Right - ViewportWidth;
			}
			if (itemBounds.Top < viewport.Top)
			{
				newVerticalOffset = itemBounds.Top;
			}
			else if (itemBounds.Bottom > viewport.Bottom)
			{
				newVerticalOffset = itemBounds.Bottom - ViewportHeight;
			}
			SetHorizontalOffset(newHorizontalOffset);
			SetVerticalOffset(newVerticalOffset);
		}

		public void BringItemIntoView(object item)
		{
			if (_itemsControl == null || item == null)
			{
				return;
			}
			int index = _itemsControl.Items.IndexOf(item);
			if (index >= 0)
			{
				BringItemIntoView(index);
			}
		}

		/// <summary>
		/// Line steps are 16 pixels, and the setter clamps them to the scroll range.
		/// </summary>
		public void LineUp()
		{
			SetVerticalOffset(VerticalOffset - 16.0);
		}

		public void LineDown()
		{
			SetVerticalOffset(VerticalOffset + 16.0);
		}

		public void LineLeft()
		{
			SetHorizontalOffset(HorizontalOffset - 16.0);
		}

		public void LineRight()
		{
			SetHorizontalOffset(HorizontalOffset + 16.0);
		}

		public void PageUp()
		{
			SetVerticalOffset(VerticalOffset - ViewportHeight);
		}

		public void PageDown()
		{
			SetVerticalOffset(VerticalOffset + ViewportHeight);
		}

		/// <summary>
		/// Horizontal paging moves by one item width rather than a viewport width.
		/// </summary>
		public void PageLeft()
		{
			SetHorizontalOffset(HorizontalOffset - ItemWidth);
		}

		public void PageRight()
		{
			SetHorizontalOffset(HorizontalOffset + ItemWidth);
		}

		/// <summary>
		/// Scrolls 16 pixels per wheel line; with the system setting of 3 lines that is 48 pixels.
		/// </summary>
		public void MouseWheelUp()
		{
			SetVerticalOffset(VerticalOffset - 16.0 * (double)SystemParameters.WheelScrollLines);
		}

		public void MouseWheelDown()
		{
			SetVerticalOffset(VerticalOffset + 16.0 * (double)SystemParameters.WheelScrollLines);
		}

		public void MouseWheelLeft()
		{
			SetHorizontalOffset(HorizontalOffset - 16.0 * (double)SystemParameters.WheelScrollLines);
		}

		public void MouseWheelRight()
		{
			SetHorizontalOffset(HorizontalOffset + 16.0 * (double)SystemParameters.WheelScrollLines);
		}

		/// <summary>
		/// Does nothing if the item's row already lies fully inside the viewport. Otherwise it
		/// either centres the row or aligns it with the nearer edge. Example: offset 0, viewport
		/// 300, row 4 spans 400–500; without centring the target is 500 − 300 = 200.
		/// </summary>
		public void EnsureItemVisible(int itemIndex, bool centerInViewport = true)
		{
			if (_itemsControl == null || itemIndex < 0 || itemIndex >= _itemsControl.Items.Count)
			{
				return;
			}
			ExtentInfo extentInfo = GetExtentInfo(_viewportSize, ItemHeight);
			if (extentInfo.ItemsPerLine <= 0)
			{
				return;
			}
			double itemTop = (double)(itemIndex / extentInfo.ItemsPerLine) * ItemHeight;
			double itemBottom = itemTop + ItemHeight;
			double verticalOffset = VerticalOffset;
			double viewportBottom = verticalOffset + ViewportHeight;
			if (!(itemTop >= verticalOffset && itemBottom <= viewportBottom))
			{
				double targetOffset;
				if (centerInViewport)
				{
					targetOffset = itemTop - ViewportHeight / 2.0 + ItemHeight / 2.0;
				}
				else
				{
					if (itemTop < verticalOffset)
					{
						targetOffset = itemTop;
					}
					else
					{
						targetOffset = itemBottom - ViewportHeight;
					}
				}
				targetOffset = Math.Max(0.0, Math.Min(targetOffset, ExtentHeight - ViewportHeight));
				SetVerticalOffset(targetOffset);
			}
		}

		/// <summary>
		/// Clamps against the extent from the last measure. Because ExtentWidth equals
		/// ViewportWidth, the offset ends at zero once a measure has run.
		/// </summary>
		public void SetHorizontalOffset(double offset)
		{
			if (!_isInMeasure)
			{
				offset = Clamp(offset, 0.0, Math.Max(0.0, ExtentWidth - ViewportWidth));
				_offset = new Point(offset, _offset.Y);
				InvalidateScrollInfo();
				InvalidateMeasure();
			}
		}

		/// <summary>
		/// The clamp uses the extent from the last measure; after items change, MeasureCore clamps
		/// Y again against the fresh extent.
		/// </summary>
		public void SetVerticalOffset(double offset)
		{
			if (!_isInMeasure)
			{
				offset = Clamp(offset, 0.0, Math.Max(0.0, ExtentHeight - ViewportHeight));
				_offset = new Point(_offset.X, offset);
				InvalidateScrollInfo();
				InvalidateMeasure();
			}
		}

		/// <summary>
		/// A FrameworkElement with a DataContext is scrolled by looking up its data item, and the
		/// rectangle is returned unchanged. Any other visual is mapped into panel coordinates,
		/// shifted into content space, scrolled per axis, and returned clipped to the new viewport
		/// and shifted back.
		/// </summary>
		public Rect MakeVisible(Visual visual, Rect rectangle)
		{
			if (rectangle.IsEmpty || visual == null || (object)visual == this || !IsAncestorOf(visual))
			{
				return Rect.Empty;
			}
			if (visual is FrameworkElement frameworkElement && frameworkElement.DataContext != null)
			{
				BringItemIntoView(frameworkElement.DataContext);
				return rectangle;
			}
			rectangle = visual.TransformToAncestor(this).TransformBounds(rectangle);
			Rect viewport = new Rect(HorizontalOffset, VerticalOffset, ViewportWidth, ViewportHeight);
			// Adding the current offsets turns panel coordinates into content coordinates, the
			// same space that CalculateNewScrollOffset and the setters use.
			rectangle.X += viewport.X;
			rectangle.Y += viewport.Y;
			viewport.X = CalculateNewScrollOffset(viewport.Left, viewport.Right, rectangle.Left, rectangle.Right);
			viewport.Y = CalculateNewScrollOffset(viewport.Top, viewport.Bottom, rectangle.Top, rectangle.Bottom);
			SetHorizontalOffset(viewport.X);
			SetVerticalOffset(viewport.Y);
			// Keeps only the part that fits the new viewport, then subtracts the offsets again so
			// the caller gets panel coordinates.
			rectangle.Intersect(viewport);
			rectangle.X -= viewport.X;
			rectangle.Y -= viewport.Y;
			return rectangle;
		}

		/// <summary>
		/// Only stored; nothing in this panel reads these flags.
		/// </summary>
		public bool CanVerticallyScroll { get; set; }

		public bool CanHorizontallyScroll { get; set; }

		public double ExtentWidth => _extentSize.Width;

		public double ExtentHeight => _extentSize.Height;

		public double ViewportWidth => _viewportSize.Width;

		public double ViewportHeight => _viewportSize.Height;

		public double HorizontalOffset => _offset.X;

		public double VerticalOffset => _offset.Y;

		/// <summary>
		/// Set by the hosting ScrollViewer; every use goes through a null check.
		/// </summary>
		public ScrollViewer ScrollOwner { get; set; }

		/// <summary>
		/// Uses the last measured viewport and the current offset; the range includes the margin
		/// items outside the visible rows.
		/// </summary>
		public ItemLayoutInfo GetVisibleItemsRange()
		{
			return GetLayoutInfo(_viewportSize, ItemHeight, GetExtentInfo(_viewportSize, ItemHeight));
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			// Uses the same items-per-row formula as GetExtentInfo, with at least one per row, so
			// that indices map to the cells that measure assumed.
			int itemsPerLine = Math.Max((int)Math.Floor(finalSize.Width / ItemWidth), 1);
			foreach (UIElement child in Children)
			{
				int virtualItemIndex = GetVirtualItemIndex(child);
				if (virtualItemIndex < 0)
				{
					// Children that have no index yet are parked one cell above and to the left of
					// the origin, outside the visible area.
					child.Arrange(new Rect(-ItemWidth, -ItemHeight, ItemWidth, ItemHeight));
					continue;
				}
				int column = virtualItemIndex % itemsPerLine;
				int row = virtualItemIndex / itemsPerLine;
				child.Arrange(new Rect((double)column * ItemWidth - HorizontalOffset, (double)row * ItemHeight - VerticalOffset, ItemWidth, ItemHeight));
			}
			return finalSize;
		}

		/// <summary>
		/// Until Initialize has found the owner, this reports the available size and realizes
		/// nothing.
		/// </summary>
		protected override Size MeasureOverride(Size availableSize)
		{
			if (_itemsControl == null)
			{
				return availableSize;
			}
			using (PerfProbe.Measure("VirtualizingWrapPanel.Measure"))
			{
				return MeasureCore(availableSize);
			}
		}

		/// <summary>
		/// The order matters: the extent is needed to clamp the offset, the clamped offset gives
		/// the range, and containers are recycled while they still have an index so the generator
		/// can locate them; only then are they removed and the range generated.
		/// </summary>
		private Size MeasureCore(Size availableSize)
		{
			_isInMeasure = true;
			ExtentInfo extentInfo = GetExtentInfo(availableSize, ItemHeight);
			EnsureScrollOffsetIsWithinConstrains(extentInfo);
			ItemLayoutInfo layoutInfo = GetLayoutInfo(availableSize, ItemHeight, extentInfo);
			RecycleItems(layoutInfo);
			RemoveRedundantChildren();
			// Starting at a realized item is allowed, so containers already in range are returned
			// again instead of being duplicated.
			GeneratorPosition position = _itemsGenerator.GeneratorPositionFromIndex(layoutInfo.FirstRealizedItemIndex);
			// New containers are inserted at the current loop position, so the order of Children
			// follows the order of generation.
			int childIndex = 0;
			Size size = new Size(ItemWidth, ItemHeight);
			using (_itemsGenerator.StartAt(position, GeneratorDirection.Forward, allowStartAtRealizedItem: true))
			{
				for (int i = layoutInfo.FirstRealizedItemIndex; i <= layoutInfo.LastRealizedItemIndex; i++)
				{
					bool newlyRealized;
					UIElement child = (UIElement)_itemsGenerator.GenerateNext(out newlyRealized);
					// A null result means the generator has no more items, which ends generation
					// early.
					if (child == null)
					{
						break;
					}
					// A container that comes back from recycling or is brand new has no parent
					// here and must be inserted; containers already in place are reused as they
					// are.
					bool isNewChild = !Equals(VisualTreeHelper.GetParent(child), this);
					if (isNewChild)
					{
						PerfProbe.Count(newlyRealized ? "VirtualizingWrapPanel.NewContainer" : "VirtualizingWrapPanel.RecycledContainer");
						InsertInternalChild(childIndex, child);
					}
					SetVirtualItemIndex(child, i);
					// Only inserted or newly realized containers are prepared; ones that stayed in
					// place keep their earlier preparation.
					if (isNewChild || newlyRealized)
					{
						_itemsGenerator.PrepareItemContainer(child);
					}
					child.Measure(size);
					childIndex++;
				}
			}
			UpdateScrollInfo(availableSize, extentInfo);
			// An infinite dimension is reported as 0 so the desired size stays finite.
			Size result = new Size(double.IsInfinity(availableSize.Width) ? 0.0 : availableSize.Width, double.IsInfinity(availableSize.Height) ? 0.0 : availableSize.Height);
			_isInMeasure = false;
			return result;
		}

		/// <summary>
		/// Removes the UI children that remove, replace and move actions affect, and clears all
		/// children on reset. Added items need no handling here, because the next measure generates
		/// them.
		/// </summary>
		protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
		{
			base.OnItemsChanged(sender, args);
			switch (args.Action)
			{
			case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
			case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
			case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
				RemoveChildRange(args.Position, args.ItemUICount);
				break;
			case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
				if (Children.Count > 0)
				{
					RemoveInternalChildRange(0, Children.Count);
				}
				break;
			}
			InvalidateMeasure();
		}

		/// <summary>
		/// A GeneratorPosition whose Offset is positive points past the realized item at Index, so
		/// the first affected child is the next one; for example, Index 2 with Offset 1 starts at
		/// child 3. The count is cut to the children that exist.
		/// </summary>
		private void RemoveChildRange(GeneratorPosition position, int itemUICount)
		{
			int index = position.Index;
			if (position.Offset > 0)
			{
				index++;
			}
			if (index >= 0 && index < Children.Count && itemUICount > 0)
			{
				RemoveInternalChildRange(index, Math.Min(itemUICount, Children.Count - index));
			}
		}

		/// <summary>
		/// Works on one axis. With a view of 0–300 and a child at 350–450, the child is below and
		/// not larger, so the result is 450 − 300 = 150. With a child at −50–50 the result is −50,
		/// which the setter later clamps. A child that is neither above nor below keeps the current
		/// offset.
		/// </summary>
		private static double CalculateNewScrollOffset(double topView, double bottomView, double topChild, double bottomChild)
		{
			bool childAbove = topChild < topView && bottomChild < bottomView;
			bool childBelow = bottomChild > bottomView && topChild > topView;
			bool childLarger = bottomChild - topChild > bottomView - topView;
			if (!childAbove && !childBelow)
			{
				return topView;
			}
			if ((childAbove && !childLarger) || (childBelow && childLarger))
			{
				return topChild;
			}
			return bottomChild - (bottomView - topView);
		}

		private double Clamp(double value, double min, double max)
		{
			return Math.Min(Math.Max(value, min), max);
		}

		/// <summary>
		/// Only the vertical offset is clamped here; the horizontal one relies on its setter.
		/// </summary>
		private void EnsureScrollOffsetIsWithinConstrains(ExtentInfo extentInfo)
		{
			_offset.Y = Clamp(_offset.Y, 0.0, extentInfo.MaxVerticalOffset);
		}

		/// <summary>
		/// Example: width 450 and ItemWidth 100 give 4 per row; 10 items give 3 rows and 300
		/// pixels; with a viewport height of 250 the maximum offset is 50. Zero items give 0 rows
		/// and an extent equal to the viewport height.
		/// </summary>
		private ExtentInfo GetExtentInfo(Size viewPortSize, double itemHeight)
		{
			if (_itemsControl == null)
			{
				return new ExtentInfo();
			}
			int itemsPerLine = Math.Max((int)Math.Floor(viewPortSize.Width / ItemWidth), 1);
			int totalLines = (int)Math.Ceiling((double)_itemsControl.Items.Count / (double)itemsPerLine);
			double extentHeight = Math.Max((double)totalLines * ItemHeight, viewPortSize.Height);
			return new ExtentInfo
			{
				ItemsPerLine = itemsPerLine,
				TotalLines = totalLines,
				ExtentHeight = extentHeight,
				MaxVerticalOffset = Math.Max(0.0, extentHeight - viewPortSize.Height)
			};
		}

		/// <summary>
		/// Example with 4 per row, ItemHeight 100, offset 250, height 300 and 100 items: the first
		/// visible row is 2, and the first realized index is 8 − 1 = 7, the last item of the row
		/// above. The line top is 1·100 − 250 = −150, and the visible row top is −50. That gives
		/// ceil(350 / 100) = 4 rows, and the last index is min(7 + 16 + 2, 99) = 25. With no items
		/// the last index is −1, so nothing is generated.
		/// </summary>
		private ItemLayoutInfo GetLayoutInfo(Size availableSize, double itemHeight, ExtentInfo extentInfo)
		{
			if (_itemsControl == null)
			{
				return new ItemLayoutInfo();
			}
			int firstVisibleLine = (int)Math.Floor(VerticalOffset / itemHeight);
			int firstRealizedItemIndex = Math.Max(extentInfo.ItemsPerLine * firstVisibleLine - 1, 0);
			double firstRealizedItemLeft = (double)(firstRealizedItemIndex % extentInfo.ItemsPerLine) * ItemWidth - HorizontalOffset;
			double firstRealizedLineTop = (double)(firstRealizedItemIndex / extentInfo.ItemsPerLine) * itemHeight - VerticalOffset;
			double firstVisibleLineTop = ((firstVisibleLine != 0) ? (firstRealizedLineTop + ItemHeight) : firstRealizedLineTop);
			int visibleLines = (int)Math.Ceiling((availableSize.Height - firstVisibleLineTop) / itemHeight);
			int lastRealizedItemIndex = Math.Min(firstRealizedItemIndex + visibleLines * extentInfo.ItemsPerLine + 2, _itemsControl.Items.Count - 1);
			return new ItemLayoutInfo
			{
				FirstRealizedItemIndex = firstRealizedItemIndex,
				FirstRealizedItemLeft = firstRealizedItemLeft,
				FirstRealizedLineTop = firstRealizedLineTop,
				LastRealizedItemIndex = lastRealizedItemIndex
			};
		}

		private static int GetVirtualItemIndex(DependencyObject obj)
		{
			return (int)obj.GetValue(VirtualItemIndexProperty);
		}

		private static void HandleItemDimensionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as VirtualizingWrapPanel)?.InvalidateMeasure();
		}

		/// <summary>
		/// Runs from the dispatcher after construction; the generator is cast to its recycling
		/// interface, which RecycleItems needs.
		/// </summary>
		private void Initialize()
		{
			_itemsControl = ItemsControl.GetItemsOwner(this);
			_itemsGenerator = (IRecyclingItemContainerGenerator)ItemContainerGenerator;
			InvalidateMeasure();
		}

		private void InvalidateScrollInfo()
		{
			ScrollOwner?.InvalidateScrollInfo();
		}

		/// <summary>
		/// Each child outside the range is returned to the generator, but only while its index
		/// still maps exactly to a realized item (Offset 0). Every such child is then marked −1 so
		/// that RemoveRedundantChildren removes it.
		/// </summary>
		private void RecycleItems(ItemLayoutInfo layoutInfo)
		{
			foreach (UIElement child in Children)
			{
				int virtualItemIndex = GetVirtualItemIndex(child);
				if (virtualItemIndex < layoutInfo.FirstRealizedItemIndex || virtualItemIndex > layoutInfo.LastRealizedItemIndex)
				{
					if (virtualItemIndex >= 0)
					{
						GeneratorPosition position = _itemsGenerator.GeneratorPositionFromIndex(virtualItemIndex);
						if (position.Index >= 0 && position.Offset == 0)
						{
							_itemsGenerator.Recycle(position, 1);
						}
					}
					SetVirtualItemIndex(child, -1);
				}
			}
		}

		private void RemoveRedundantChildren()
		{
			// Iterates backwards so that removing a child does not shift the indices of children
			// still to be checked.
			for (int i = Children.Count - 1; i >= 0; i--)
			{
				if (GetVirtualItemIndex(Children[i]) == -1)
				{
					RemoveInternalChildRange(i, 1);
				}
			}
		}

		private static void SetVirtualItemIndex(DependencyObject obj, int value)
		{
			obj.SetValue(VirtualItemIndexProperty, value);
		}

		/// <summary>
		/// Stores the measured size as the viewport; the extent takes the same width and the
		/// computed height.
		/// </summary>
		private void UpdateScrollInfo(Size availableSize, ExtentInfo extentInfo)
		{
			_viewportSize = availableSize;
			_extentSize = new Size(availableSize.Width, extentInfo.ExtentHeight);
			InvalidateScrollInfo();
		}

		/// <summary>
		/// Row geometry derived from a viewport size and the item count.
		/// </summary>
		internal class ExtentInfo
		{
			public double ExtentHeight;

			public int ItemsPerLine;

			public double MaxVerticalOffset;

			public int TotalLines;
		}

		/// <summary>
		/// The realized index range; Left and LineTop are relative to the current offsets, and
		/// LastRealizedItemIndex is −1 when there are no items.
		/// </summary>
		public class ItemLayoutInfo
		{
			public int FirstRealizedItemIndex;

			public double FirstRealizedItemLeft;

			public double FirstRealizedLineTop;

			public int LastRealizedItemIndex;
		}
	}
}
