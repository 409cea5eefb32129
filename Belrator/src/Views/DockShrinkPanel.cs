/*
 * Lays out children in one horizontal row. Child 0 is the main child and may shrink down to its
 * minimum. The other children follow it on the left, or are pushed to the right edge when
 * DockRight is set. When the width runs short, side children are dropped (given a zero rect) in
 * DropPriority order. MeasureOverride measures the side children, then calls Shrink to refill
 * _dropped, then measures the main child in what is left. ArrangeOverride reads _dropped, so each
 * arrange relies on the preceding measure.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Threading;

namespace Views
{
    public sealed class DockShrinkPanel : Panel
    {
        /// <summary>
        /// Only affects arrange, because switching sides moves a child but does not change any
        /// size.
        /// </summary>
        public static readonly DependencyProperty DockRightProperty =
            DependencyProperty.RegisterAttached(
                "DockRight", typeof(bool), typeof(DockShrinkPanel),
                new FrameworkPropertyMetadata(
                    false, FrameworkPropertyMetadataOptions.AffectsParentArrange));

        /// <summary>
        /// Combined with the element's MinWidth in Minimum(); the larger value wins.
        /// </summary>
        public static readonly DependencyProperty MinShrinkWidthProperty =
            DependencyProperty.RegisterAttached(
                "MinShrinkWidth", typeof(double), typeof(DockShrinkPanel),
                new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

        /// <summary>
        /// Higher values are dropped first; among equal priorities, later children go first.
        /// </summary>
        public static readonly DependencyProperty DropPriorityProperty =
            DependencyProperty.RegisterAttached(
                "DropPriority", typeof(int), typeof(DockShrinkPanel),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsParentMeasure));
        public static bool GetDockRight(DependencyObject obj) => (bool)obj.GetValue(DockRightProperty);
        public static void SetDockRight(DependencyObject obj, bool value) => obj.SetValue(DockRightProperty, value);

        public static double GetMinShrinkWidth(DependencyObject obj) => (double)obj.GetValue(MinShrinkWidthProperty);
        public static void SetMinShrinkWidth(DependencyObject obj, double value) => obj.SetValue(MinShrinkWidthProperty, value);

        public static int GetDropPriority(DependencyObject obj) => (int)obj.GetValue(DropPriorityProperty);
        public static void SetDropPriority(DependencyObject obj, int value) => obj.SetValue(DropPriorityProperty, value);

        // UIElements hidden in the current measure — collapsed by Arrange.
        private readonly HashSet<UIElement> _dropped = new();

        /// <summary>
        /// Example: width 300, side children 80 and 60, main Minimum 200, equal priorities. Shrink
        /// drops the 60 child and returns 80. shrinkTo = max(200, 300 - 80) = 220. The desired
        /// width is mainWidth + 80, capped at 300.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            var count = InternalChildren.Count;
            // An empty panel asks for zero size.
            if (count == 0) return default;

            // Measure the other children first so DesiredSize reflects the real total.
            double panelHeight = 0;
            // Starts at 1 because index 0 is the main child, which is measured after the drop plan
            // is known.
            for (var i = 1; i < count; i++)
            {
                var child = InternalChildren[i];
                // Unbounded width gives each side child its natural width, which Shrink compares
                // against the space.
                child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
                panelHeight = Math.Max(panelHeight, child.DesiredSize.Height);
            }

            var mainChild = InternalChildren[0];
            // Must follow the loop above, since Shrink reads the side children's DesiredSize.
            var reservedWidth = Shrink(availableSize.Width);
            // With infinite width Shrink drops nothing, and the main child is measured
            // unconstrained.
            var shrinkTo = double.IsInfinity(availableSize.Width)
                ? double.PositiveInfinity
                : Math.Max(Minimum(mainChild), availableSize.Width - reservedWidth);
            mainChild.Measure(new Size(shrinkTo, availableSize.Height));
            panelHeight = Math.Max(panelHeight, mainChild.DesiredSize.Height);
            var mainWidth = mainChild.DesiredSize.Width;

            var desiredWidth = mainWidth + reservedWidth;
            return new Size(
                double.IsInfinity(availableSize.Width) ? desiredWidth : Math.Min(desiredWidth, availableSize.Width),
                panelHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var count = InternalChildren.Count;
            if (count == 0) return finalSize;

            // Child 0 takes whatever the docked non-dropped children don't need, down to its minimum.

            var nonDocking = 0d;
            for (var i = 1; i < count; i++)
            {
                if (_dropped.Contains(InternalChildren[i])) continue;
                nonDocking += InternalChildren[i].DesiredSize.Width;
            }

            var mainChild = InternalChildren[0];
            // Example: final 250, side children 80, main desired 220, minimum 200: max(170, 200) =
            // 200, then min(220, 200) = 200. The main child is never wider than its desired width,
            // nor narrower than min(Minimum, desired).
            var childWidth = Math.Min(mainChild.DesiredSize.Width,
                Math.Max(finalSize.Width - nonDocking,
                    Math.Min(Minimum(mainChild), mainChild.DesiredSize.Width)));

            mainChild.Arrange(new Rect(0, 0, childWidth, finalSize.Height));

            // Other children: left-docked ones append after the main child,
            // right-docked ones accumulate from the right side.
            var left = childWidth;
            var right = 0d;
            for (var i = 1; i < count; i++)
            {
                var child = InternalChildren[i];
                if (_dropped.Contains(child))
                {
                    // Dropped children get an empty rect so they render nothing instead of keeping
                    // an earlier slot.
                    child.Arrange(new Rect(left, 0, 0, 0));
                }
                else if (GetDockRight(child))
                {
                    // Right-docked widths are only summed here; they are placed in the next loop,
                    // once left is final.
                    right += child.DesiredSize.Width;
                }
                else
                {
                    child.Arrange(new Rect(left, 0, child.DesiredSize.Width, finalSize.Height));
                    left += child.DesiredSize.Width;
                }
            }

            // Right-docked children fill the remainder from the right edge,
            // never overlapping a left-docked one.
            var rightX = Math.Max(left, finalSize.Width - right);
            // Example: final 300, left 220, right 40 gives rightX 260, so the child spans 260 to
            // 300. Right-docked children keep their child order from left to right.
            for (var i = 1; i < count; i++)
            {
                var child = InternalChildren[i];
                if (_dropped.Contains(child) || !GetDockRight(child)) continue;

                child.Arrange(new Rect(rightX, 0, child.DesiredSize.Width, finalSize.Height));
                rightX += child.DesiredSize.Width;
            }

            return finalSize;
        }

        // Plans which non-dropped children are collapsed in the upcoming arrange: in
        // DropPriority order, until the non-dropped children fit "available" without
        // squeezing the main child below Minimum(). Returns the width they then occupy.
        private double Shrink(double available)
        {
            // Cleared on every measure so a child dropped earlier comes back once space allows.
            _dropped.Clear();

            // Holds every child after index 0, left- and right-docked alike.
            var nonDocking = Enumerable.Range(1, InternalChildren.Count - 1)
                .Select(GetChild)
                .ToList();

            var allocated = nonDocking.Sum(child => child.DesiredSize.Width);
            // Infinite width drops nothing and reserves the full total.
            if (double.IsInfinity(available)) return allocated;

            // Can be negative when available is below the main child's minimum; then every
            // positive-width child is dropped.
            var childSpace = available - Minimum(InternalChildren[0]);

            // Children with zero width are never dropped, since removing them frees no space.
            foreach (var child in nonDocking
                .Select((child, index) => (child, index, priority: GetDropPriority(child)))
                .Where(item => item.child.DesiredSize.Width > 0)
                .OrderByDescending(item => item.priority)
                .ThenByDescending(item => item.index))
            {
                // The half-unit tolerance keeps a child whose overshoot is at most 0.5.
                if (allocated <= childSpace + 0.5) break;

                _dropped.Add(child.child);
                allocated -= child.child.DesiredSize.Width;
            }

            return allocated;
        }

        /// <summary>
        /// A child that is not a FrameworkElement has only the attached MinShrinkWidth as its
        /// minimum.
        /// </summary>
        private static double Minimum(UIElement child) => Math.Max(GetMinShrinkWidth(child),
            (child as FrameworkElement)?.MinWidth ?? 0);

        private UIElement GetChild(int index) => InternalChildren[index];
    }
}
