/*
 * Adds click-to-sort to a ListView whose columns are GridViewColumns. Setting IsEnabled on the
 * ListView registers a handler for Click events that bubble up from its column headers. When a
 * header whose column carries a PropertyName is clicked, every other header in the ListView has
 * its ColumnSorting reset to None and the ListView's Items view is passed to ApplySort. ApplySort
 * replaces the view's last sort description with one for the clicked property and writes the
 * chosen direction back to that header's ColumnSorting.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using NeatView.Misc;

namespace NeatView.Extent
{
    /// <summary>
    /// Holds only static attached properties and handlers; the sort state lives in those properties
    /// and in the collection view's SortDescriptions.
    /// </summary>
    public class GridViewSort
    {
        /// <summary>
        /// Values stored in ColumnSorting on a header; None is the registered default and is what
        /// the other headers are reset to on each click.
        /// </summary>
        public enum Mode
        {
            None = 0,
            Ascending = 1,
            Descending = 2
        }

        // IsEnabled
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled",
                typeof(bool),
                typeof(GridViewSort),
                new UIPropertyMetadata(false, OnIsEnabledChanged));

        // PropertyName
        public static readonly DependencyProperty PropertyNameProperty =
            DependencyProperty.RegisterAttached(
                "PropertyName",
                typeof(string),
                typeof(GridViewSort),
                new UIPropertyMetadata(null));

        // ColumnSorting
        public static readonly DependencyProperty ColumnSortingProperty =
            DependencyProperty.RegisterAttached(
                "ColumnSorting",
                typeof(Mode),
                typeof(GridViewSort),
                new PropertyMetadata(Mode.None));

        // IsEnabled Get
        public static bool GetIsEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsEnabledProperty);
        }

        // IsEnabled Set
        public static void SetIsEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(IsEnabledProperty, value);
        }

        // PropertyName Get
        public static string? GetPropertyName(DependencyObject obj)
        {
            return (string?)obj.GetValue(PropertyNameProperty);
        }

        // PropertyName Set
        public static void SetPropertyName(DependencyObject obj, string value)
        {
            obj.SetValue(PropertyNameProperty, value);
        }

        // ColumnSorting Set
        public static void SetColumnSorting(DependencyObject element, Mode value)
        {
            element.SetValue(ColumnSortingProperty, value);
        }

        // ColumnSorting Get
        public static Mode GetColumnSorting(DependencyObject element)
        {
            return (Mode)element.GetValue(ColumnSortingProperty);
        }

        // Attach/detach the header click handler when the property changes
        private static void OnIsEnabledChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // Only a ListView gets the handler; on any other element the flag is stored but has no
            // effect.
            if (o is not ListView listView) return;

            var oldValue = (bool)e.OldValue;
            var newValue = (bool)e.NewValue;

            // Acting only on real false/true transitions keeps a single handler registered, and
            // removal works with a fresh delegate because both delegates wrap the same static
            // method.
            if (oldValue && !newValue)
                listView.RemoveHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ColumnHeader_Click));

            if (!oldValue && newValue)
                listView.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ColumnHeader_Click));
        }

        private static void ColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from other buttons inside the ListView also bubble up to here and are
            // filtered out, as are headers that have no column.
            if (e.OriginalSource is not GridViewColumnHeader headerClicked || headerClicked.Column is null) return;

            var propertyName = GetPropertyName(headerClicked.Column);
            if (string.IsNullOrEmpty(propertyName)) return;

            var listView = GuiUtils.FindParent<ListView>(headerClicked);

            // Reset the sort marker on every other header
            foreach (var header in GetVisualChildren<GridViewColumnHeader>(listView).ToList())
            {
                // The clicked header is skipped because ApplySort sets its marker next; every
                // other header goes back to None.
                if (!Equals(header, headerClicked))
                    header.SetValue(ColumnSortingProperty, Mode.None);
            }

            ApplySort(listView.Items, propertyName, headerClicked);
        }

        /// <summary>
        /// Walks depth-first, each parent before its descendants, yielding lazily; the whole
        /// subtree is searched, so matches nested inside other matches are found too.
        /// </summary>
        public static IEnumerable<T> GetVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                    yield return typedChild;

                foreach (var descendant in GetVisualChildren<T>(child))
                    yield return descendant;
            }
        }

        /// <summary>
        /// Each call removes the view's last sort description before adding the new one. Example:
        /// sorted by Name ascending, clicking Name gives Name descending; clicking Size next gives
        /// Size ascending.
        /// </summary>
        public static void ApplySort(ICollectionView view, string propertyName, GridViewColumnHeader headerClicked)
        {
            var direction = ListSortDirection.Ascending;

            var currentSort = view.SortDescriptions.LastOrDefault();
            // LastOrDefault yields default(SortDescription) when the view is unsorted, so both the
            // toggle and the removal are skipped.
            if (currentSort != default(SortDescription))
            {
                // Toggle the direction when sorting by the same column again
                if (currentSort.PropertyName == propertyName)
                {
                    direction = currentSort.Direction == ListSortDirection.Ascending
                        ? ListSortDirection.Descending
                        : ListSortDirection.Ascending;
                }

                view.SortDescriptions.Remove(currentSort);
            }

            // With an empty name the old sort is still removed, but nothing new is added and the
            // header marker is left as it was.
            if (string.IsNullOrEmpty(propertyName)) return;

            view.SortDescriptions.Add(new SortDescription(propertyName, direction));
            headerClicked.SetValue(ColumnSortingProperty,
                                   direction == ListSortDirection.Ascending ? Mode.Ascending : Mode.Descending);
        }
    }
}
