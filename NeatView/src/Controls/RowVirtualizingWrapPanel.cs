/*
 * Lays out fixed-size item containers left to right in wrapping rows, creating containers only for
 * the rows near the viewport, and scrolls vertically through IScrollInfo. Each measure pass
 * derives items per row from the available width, clamps the vertical offset, recycles containers
 * whose item index left the realized range, generates the rest in index order and stores each
 * one's rectangle, which arrange then applies. Offsets are kept in content coordinates while the
 * stored rectangles are relative to the viewport, so every offset change invalidates measure. The
 * items owner and generator are looked up after construction through the dispatcher; until then
 * measure only echoes the available size.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace NeatView.Controls
{
    public class RowVirtualizingWrapPanel : VirtualizingPanel, IScrollInfo
    {
        public RowVirtualizingWrapPanel()
        {
            // Outside the designer the owner lookup is queued on the dispatcher instead of running
            // in the constructor; in the designer it never runs, so measure keeps taking its early
            // return.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                this.Dispatcher.BeginInvoke((Action)Initialize);
            }
        }

        /// <summary>
        /// Width and height of every item slot; a change to either re-runs measure through
        /// HandleItemDimensionChanged. Both default to 1, so an unset width gives as many columns
        /// as there are pixels of available width.
        /// </summary>
        public static readonly DependencyProperty ItemWidthProperty =
            DependencyProperty.Register("ItemWidth", typeof(double), typeof(RowVirtualizingWrapPanel),
                new PropertyMetadata(1.0, HandleItemDimensionChanged));

        public static readonly DependencyProperty ItemHeightProperty =
            DependencyProperty.Register("ItemHeight", typeof(double), typeof(RowVirtualizingWrapPanel),
                new PropertyMetadata(1.0, HandleItemDimensionChanged));

        /// <summary>
        /// Attached to each container to record which item index it currently shows; -1 marks a
        /// container that RecycleItems released and that RemoveRedundantChildren will drop.
        /// </summary>
        private static readonly DependencyProperty VirtualItemIndexProperty =
            DependencyProperty.RegisterAttached("VirtualItemIndex", typeof(int), typeof(RowVirtualizingWrapPanel),
                new PropertyMetadata(-1));

        /// <summary>
        /// Viewport-relative rectangle computed for each realized container during measure and
        /// applied in ArrangeOverride; entries for containers that left Children are pruned at the
        /// end of measure.
        /// </summary>
        private readonly Dictionary<UIElement, Rect> _childLayouts = new Dictionary<UIElement, Rect>();
        private const double ScrollLineAmount = 16.0;

        private Size _extentSize;
        /// <summary>
        /// Set for the duration of MeasureOverride so that offset setters called during layout are
        /// ignored instead of invalidating measure again.
        /// </summary>
        private bool _isInMeasure;
        private ItemsControl _itemsControl;
        private IRecyclingItemContainerGenerator _itemsGenerator;
        private Point _offset;
        private Size _viewportSize;
        /// <summary>
        /// Items per row used by the previous measure; it starts at 0, so the first measure always
        /// counts as a relayout.
        /// </summary>
        private int _lastItemsPerRow;

        public double ItemHeight
        {
            get { return (double)GetValue(ItemHeightProperty); }
            set { SetValue(ItemHeightProperty, value); }
        }

        public double ItemWidth
        {
            get { return (double)GetValue(ItemWidthProperty); }
            set { SetValue(ItemWidthProperty, value); }
        }

        public bool CanVerticallyScroll { get; set; }

        public bool CanHorizontallyScroll { get; set; }

        public double ExtentWidth => _extentSize.Width;

        public double ExtentHeight => _extentSize.Height;

        public double ViewportWidth => _viewportSize.Width;

        public double ViewportHeight => _viewportSize.Height;

        public double HorizontalOffset => _offset.X;

        public double VerticalOffset => _offset.Y;

        public ScrollViewer ScrollOwner { get; set; }

        public void LineUp()
        {
            SetVerticalOffset(VerticalOffset - ScrollLineAmount);
        }

        public void LineDown()
        {
            SetVerticalOffset(VerticalOffset + ScrollLineAmount);
        }

        public void LineLeft()
        {
            SetHorizontalOffset(HorizontalOffset - ScrollLineAmount);
        }

        public void LineRight()
        {
            SetHorizontalOffset(HorizontalOffset + ScrollLineAmount);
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
        /// Horizontal paging moves by one item width. Because measure sets the extent width equal
        /// to the viewport width, SetHorizontalOffset clamps every horizontal offset to 0.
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
        /// Wheel steps scale the line amount by the system wheel setting; with 3 lines one notch
        /// moves 48 pixels.
        /// </summary>
        public void MouseWheelUp()
        {
            SetVerticalOffset(VerticalOffset - ScrollLineAmount * SystemParameters.WheelScrollLines);
        }

        public void MouseWheelDown()
        {
            SetVerticalOffset(VerticalOffset + ScrollLineAmount * SystemParameters.WheelScrollLines);
        }

        public void MouseWheelLeft()
        {
            SetHorizontalOffset(HorizontalOffset - ScrollLineAmount * SystemParameters.WheelScrollLines);
        }

        public void MouseWheelRight()
        {
            SetHorizontalOffset(HorizontalOffset + ScrollLineAmount * SystemParameters.WheelScrollLines);
        }

        public void SetHorizontalOffset(double offset)
        {
            if (_isInMeasure)
            {
                return;
            }

            // The upper bound is 0 whenever the extent is no larger than the viewport, so the
            // offset then stays at 0.
            offset = Clamp(offset, 0.0, Math.Max(0, ExtentWidth - ViewportWidth));
            _offset = new Point(offset, _offset.Y);

            InvalidateScrollInfo();
            InvalidateMeasure();
        }

        public void SetVerticalOffset(double offset)
        {
            if (_isInMeasure)
            {
                return;
            }

            offset = Clamp(offset, 0.0, Math.Max(0, ExtentHeight - ViewportHeight));
            _offset = new Point(_offset.X, offset);

            InvalidateScrollInfo();
            // Children are positioned relative to the vertical offset and the realized range
            // depends on it, so a new offset needs a fresh measure, not only an arrange.
            InvalidateMeasure();
        }

        /// <summary>
        /// Transforms the requested rectangle into this panel's coordinates, moves it into content
        /// coordinates, picks a new offset per axis with CalculateNewScrollOffset, applies both,
        /// and returns the part of the rectangle inside the new view relative to that view. Visuals
        /// that are not descendants yield Rect.Empty.
        /// </summary>
        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            if (rectangle.IsEmpty ||
                visual == null ||
                visual == this ||
                !IsAncestorOf(visual))
            {
                return Rect.Empty;
            }

            rectangle = visual.TransformToAncestor(this).TransformBounds(rectangle);
            Rect viewRect = new Rect(HorizontalOffset, VerticalOffset, ViewportWidth, ViewportHeight);
            // Arranged children already have the vertical offset subtracted, so adding it back
            // gives the position within the whole extent.
            rectangle.X += viewRect.X;
            rectangle.Y += viewRect.Y;

            viewRect.X = CalculateNewScrollOffset(viewRect.Left, viewRect.Right, rectangle.Left, rectangle.Right);
            viewRect.Y = CalculateNewScrollOffset(viewRect.Top, viewRect.Bottom, rectangle.Top, rectangle.Bottom);

            SetHorizontalOffset(viewRect.X);
            SetVerticalOffset(viewRect.Y);

            // Clips to the new view and converts back to viewport coordinates for the caller.
            rectangle.Intersect(viewRect);
            rectangle.X -= viewRect.X;
            rectangle.Y -= viewRect.Y;

            return rectangle;
        }

        /// <summary>
        /// Places each child at the rectangle stored during measure; children without an entry are
        /// not arranged. The whole final size is returned.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (UIElement child in InternalChildren)
            {
                if (_childLayouts.TryGetValue(child, out var layout))
                {
                    child.Arrange(layout);
                }
            }

            return finalSize;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Before Initialize has run there is no owner or generator, so nothing is realized and
            // only the finite parts of the available size are reported.
            if (_itemsControl == null)
            {
                return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width, double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
            }

            _isInMeasure = true;

            // Example: a width of 500 with ItemWidth 120 gives floor(4.17) = 4 per row, and at
            // least one is kept for widths narrower than an item; 10 items then need ceil(10 / 4)
            // = 3 rows.
            int itemsPerRow = Math.Max((int)Math.Floor(availableSize.Width / ItemWidth), 1);

            int itemCount = _itemsControl.Items.Count;
            int rowCount = (int)Math.Ceiling((double)itemCount / itemsPerRow);

            // Content height; never smaller than the available height, so a short list reports no
            // scrollable range.
            double columnsExtent = Math.Max(rowCount * ItemHeight, availableSize.Height);

            // Re-clamps the stored offset against the new extent, which shrinks when items are
            // removed or the width grows, so the view does not sit past the last row.
            _offset = new Point(_offset.X, Clamp(_offset.Y, 0.0, Math.Max(0, columnsExtent - availableSize.Height)));

            // One extra row is realized above the first visible row and the visible count is
            // padded by two. Example: ItemHeight 100, height 250 and offset 230 give firstRow
            // floor(2.3) - 1 = 1 and 5 rows, capped by the 3-row list at lastRow 2, so items 4
            // through 9 are realized.
            int firstRow = Math.Max((int)Math.Floor(VerticalOffset / ItemHeight) - 1, 0);
            int visibleRows = (int)Math.Ceiling(availableSize.Height / ItemHeight) + 2;
            int lastRow = Math.Min(firstRow + visibleRows, rowCount - 1);

            // With no items the offset is clamped to 0 and lastRow and the last index are -1, so
            // the range is empty: every child is recycled and the loop below does not run.
            int firstRealizedItemIndex = firstRow * itemsPerRow;
            int lastRealizedItemIndex = Math.Min((lastRow + 1) * itemsPerRow - 1, itemCount - 1);

            // A change in the column count moves every item, so reused containers are measured
            // again as well.
            bool relayout = itemsPerRow != _lastItemsPerRow;
            _lastItemsPerRow = itemsPerRow;

            // Released containers are marked -1 but stay in Children until
            // RemoveRedundantChildren, so a container the generator hands back in the loop below
            // is still a child and only needs moving.
            RecycleItems(firstRealizedItemIndex, lastRealizedItemIndex);

            var itemSize = new Size(ItemWidth, ItemHeight);
            var start = _itemsGenerator.GeneratorPositionFromIndex(firstRealizedItemIndex);
            int childIndex = 0;

            using (_itemsGenerator.StartAt(start, GeneratorDirection.Forward, true))
            {
                // childIndex keeps Children in item order: the container for the n-th realized
                // item, counting from the first realized one, is placed at position n.
                for (int itemIndex = firstRealizedItemIndex; itemIndex <= lastRealizedItemIndex; ++itemIndex, ++childIndex)
                {
                    var child = (UIElement)_itemsGenerator.GenerateNext(out var newlyRealizedElement);

                    SetVirtualItemIndex(child, itemIndex);

                    // Fresh containers and, after a column change, all containers are measured;
                    // reused containers already in place keep their previous measurement.
                    bool requiresMeasure = newlyRealizedElement || relayout;

                    if (newlyRealizedElement)
                    {
                        InsertInternalChild(childIndex, child);
                        _itemsGenerator.PrepareItemContainer(child);
                    }
                    else if (childIndex < Children.Count)
                    {
                        // A reused container found at another position is moved to the expected
                        // slot, then prepared and measured again.
                        if (Children[childIndex] != child)
                        {
                            int currentChildIndex = Children.IndexOf(child);
                            if (currentChildIndex >= 0)
                            {
                                RemoveInternalChildRange(currentChildIndex, 1);
                            }

                            InsertInternalChild(childIndex, child);
                            _itemsGenerator.PrepareItemContainer(child);
                            requiresMeasure = true;
                        }
                    }
                    else
                    {
                        AddInternalChild(child);
                        _itemsGenerator.PrepareItemContainer(child);
                        requiresMeasure = true;
                    }

                    if (requiresMeasure)
                    {
                        child.Measure(itemSize);
                    }

                    int row = itemIndex / itemsPerRow;

                    double x = (itemIndex % itemsPerRow) * ItemWidth;
                    // The vertical offset is subtracted so rectangles are in viewport coordinates.
                    // Example with the sizes above: item 6 sits in row 1, column 2, at x = 240 and
                    // y = 100 - 230 = -130.
                    double y = (row * ItemHeight) - VerticalOffset;

                    _childLayouts[child] = new Rect(x, y, ItemWidth, ItemHeight);
                }
            }

            // Drops containers still marked -1, that is, those recycled above and not reassigned
            // during generation.
            RemoveRedundantChildren();

            // Entries for containers no longer in Children are removed from the layout map; the
            // scan only runs when the map holds more entries than there are children.
            if (_childLayouts.Count > Children.Count)
            {
                var activeChildren = new HashSet<UIElement>();
                foreach (UIElement child in Children)
                {
                    activeChildren.Add(child);
                }

                List<UIElement> toRemove = new List<UIElement>();
                foreach (UIElement child in _childLayouts.Keys)
                {
                    if (!activeChildren.Contains(child))
                    {
                        toRemove.Add(child);
                    }
                }

                foreach (UIElement child in toRemove)
                {
                    _childLayouts.Remove(child);
                }
            }

            // Viewport and extent share the available width, so there is no horizontal scroll
            // range; the scroll owner is told to re-read both sizes.
            _viewportSize = availableSize;
            _extentSize = new Size(availableSize.Width, columnsExtent);
            InvalidateScrollInfo();

            _isInMeasure = false;

            // Infinite constraints, as from an unconstrained parent, are reported as 0.
            double width = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
            double height = double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height;

            return new Size(width, height);
        }

        /// <summary>
        /// Removes the containers of removed, replaced or moved items from Children at the
        /// generator positions given, and all of them on Reset; added items get no direct handling
        /// and are realized by the measure scheduled below.
        /// </summary>
        protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
        {
            base.OnItemsChanged(sender, args);
            switch (args.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                    if (args.ItemUICount > 0)
                    {
                        RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                    }
                    break;
                case NotifyCollectionChangedAction.Move:
                    if (args.ItemUICount > 0)
                    {
                        RemoveInternalChildRange(args.OldPosition.Index, args.ItemUICount);
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    RemoveInternalChildRange(0, InternalChildren.Count);
                    break;
            }
            InvalidateMeasure();
        }

        /// <summary>
        /// Recomputes a range from the last viewport size and offset without touching any
        /// container, using its own margins. Example: width 500, height 250, ItemWidth 120,
        /// ItemHeight 100 and offset 230 give 4 per row, a first index of 2 * 4 - 1 = 7, 4 rows,
        /// and a last index of min(7 + 16 + 2, count - 1), which is 9 for 10 items.
        /// </summary>
        public ItemLayoutInfo GetVisibleItemsRange()
        {
            int itemsPerRow = Math.Max((int)Math.Floor(_viewportSize.Width / ItemWidth), 1);
            int itemCount = _itemsControl?.Items.Count ?? 0;

            int firstRealizedItemIndex = Math.Max((int)Math.Floor(VerticalOffset / ItemHeight) * itemsPerRow - 1, 0);
            int visibleRows = (int)Math.Ceiling(_viewportSize.Height / ItemHeight) + 1;
            int lastRealizedItemIndex = Math.Min(firstRealizedItemIndex + (visibleRows * itemsPerRow) + 2, itemCount - 1);

            return new ItemLayoutInfo
            {
                FirstRealizedItemIndex = firstRealizedItemIndex,
                LastRealizedItemIndex = lastRealizedItemIndex
            };
        }

        /// <summary>
        /// For each child whose recorded index lies outside the range, returns its container to the
        /// generator when the generator still reports a realized position for it, then marks the
        /// child -1.
        /// </summary>
        private void RecycleItems(int firstRealizedIndex, int lastRealizedIndex)
        {
            foreach (UIElement child in Children)
            {
                int itemIndex = GetVirtualItemIndex(child);
                if (itemIndex < firstRealizedIndex || itemIndex > lastRealizedIndex)
                {
                    GeneratorPosition position = _itemsGenerator.GeneratorPositionFromIndex(itemIndex);
                    if (position.Index >= 0)
                    {
                        _itemsGenerator.Recycle(position, 1);
                    }

                    SetVirtualItemIndex(child, -1);
                }
            }
        }

        /// <summary>
        /// Iterates from the end so removing a child does not shift the indices still to be
        /// visited.
        /// </summary>
        private void RemoveRedundantChildren()
        {
            for (int i = Children.Count - 1; i >= 0; --i)
            {
                var child = Children[i];
                if (GetVirtualItemIndex(child) == -1)
                {
                    RemoveInternalChildRange(i, 1);
                }
            }
        }

        /// <summary>
        /// Finds the ItemsControl hosting this panel and casts its generator to the recycling
        /// interface, then requests a measure so the first realization runs with both available.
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

        private static int GetVirtualItemIndex(DependencyObject obj)
        {
            return (int)obj.GetValue(VirtualItemIndexProperty);
        }

        private static void SetVirtualItemIndex(DependencyObject obj, int value)
        {
            obj.SetValue(VirtualItemIndexProperty, value);
        }

        private static void HandleItemDimensionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as RowVirtualizingWrapPanel)?.InvalidateMeasure();
        }

        private static double Clamp(double value, double min, double max)
        {
            return Math.Min(Math.Max(value, min), max);
        }

        /// <summary>
        /// Chooses a new view start on one axis. A child that is not wholly above or below the view
        /// keeps the current start; a smaller child is brought fully in, aligned to the edge it
        /// comes from; a larger child shows its nearer edge. Example: view 0 to 300 and child 350
        /// to 450 is below and smaller, so the start becomes 450 - 300 = 150.
        /// </summary>
        private static double CalculateNewScrollOffset(
            double topView,
            double bottomView,
            double topChild,
            double bottomChild)
        {
            bool isAbove = topChild < topView && bottomChild < bottomView;
            bool isBelow = bottomChild > bottomView && topChild > topView;
            bool isLarger = bottomChild - topChild > bottomView - topView;

            // Covers children inside the view, straddling one of its edges, or spanning it.
            if (!isAbove && !isBelow)
            {
                return topView;
            }
            if ((isAbove && !isLarger) || (isBelow && isLarger))
            {
                return topChild;
            }

            return bottomChild - (bottomView - topView);
        }

        public class ItemLayoutInfo
        {
            public int FirstRealizedItemIndex;
            public int LastRealizedItemIndex;
        }
    }
}
