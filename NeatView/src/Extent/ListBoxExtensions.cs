/*
 * Gives each item of a ListBox a right-click menu built from a shared list of template menu items.
 * Setting ItemsContextMenu hooks the ListBox's PreviewMouseRightButtonDown. A right press on an
 * item makes it the only selected item, closes any menu opened earlier here for that ListBox, and
 * opens a new ContextMenu whose items copy the templates with the item's DataContext as
 * CommandParameter. A static dictionary keeps at most one open menu per ListBox and drops the
 * entry when that menu closes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NeatView.Misc;
using MenuItem = NeatView.Misc.MenuItem;

namespace NeatView.Extent
{
    /// <summary>
    /// The static dictionary holds one entry per ListBox while its menu is open; an entry is
    /// removed when the menu closes or when a new right press replaces it.
    /// </summary>
    public static class ListBoxExtensions
    {
        // Track active menus per ListBox
        private static readonly Dictionary<ListBox, ContextMenu> _activeMenus = new Dictionary<ListBox, ContextMenu>();

        public static readonly DependencyProperty ItemsContextMenuProperty =
            DependencyProperty.RegisterAttached("ItemsContextMenu", typeof(List<MenuItem>), typeof(ListBoxExtensions),
                                                  new PropertyMetadata(null, PropertyChangedCallback));

        public static void SetItemsContextMenu(DependencyObject element, List<MenuItem> value)
        {
            element.SetValue(ItemsContextMenuProperty, value);
        }

        public static List<MenuItem>? GetItemsContextMenu(DependencyObject element)
        {
            return (List<MenuItem>?)element.GetValue(ItemsContextMenuProperty);
        }

        private static void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ListBox listBox) return;

            // Unhooking first on every change prevents a second subscription; a null list leaves
            // the ListBox unhooked.
            listBox.PreviewMouseRightButtonDown -= ListBox_PreviewMouseRightButtonDown;
            if (e.NewValue != null)
                listBox.PreviewMouseRightButtonDown += ListBox_PreviewMouseRightButtonDown;
        }

        private static void ListBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs args)
        {
            var listBox = (ListBox)sender;

            // Walk up from the original source to find which item was under the cursor.
            var container = GuiUtils.FindParent<ListBoxItem>(args.OriginalSource as DependencyObject);
            // Presses outside any item return early, leaving the selection and the event
            // untouched.
            if (container is null) return;

            // Close and clean up any menu that was already open for this ListBox.
            if (_activeMenus.TryGetValue(listBox, out var existingMenu))
            {
                existingMenu.IsOpen = false;
                CleanupMenu(existingMenu);
                _activeMenus.Remove(listBox);
            }

            // Replace the selection with only the right-clicked item.
            listBox.UnselectAll();
            container.IsSelected = true;

            var template = GetItemsContextMenu(listBox);
            // The selection change above still happens when the template list is null or empty;
            // only the menu is skipped.
            if (template is null || !template.Any()) return;

            // Clone each template MenuItem, injecting the current item as CommandParameter.
            var items = template
                .Select(x => CloneMenuItem(x, container.DataContext))
                .ToList();

            var menu = new ContextMenu
            {
                ItemsSource     = items,
                PlacementTarget = container
            };

            // Capturing listBox lets the handler remove the matching dictionary entry when this
            // menu closes.
            menu.Closed += (s, _) =>
            {
                var closedMenu = (ContextMenu)s;
                CleanupMenu(closedMenu);
                _activeMenus.Remove(listBox);
            };

            _activeMenus[listBox] = menu;
            menu.IsOpen = true;
            // The press is marked handled only when a menu was actually opened.
            args.Handled = true;
        }

        /// <summary>Creates an independent copy of a template MenuItem for one specific list item.</summary>
        private static MenuItem CloneMenuItem(MenuItem original, object dataContext)
        {
            // Header, Command and Icon are shared with the template; only CommandParameter differs
            // between copies.
            return new MenuItem
            {
                Header           = original.Header,
                Command          = original.Command,
                CommandParameter = dataContext,
                Icon             = original.Icon
            };
        }

        // Release commands and PlacementTarget after the menu closes
        private static void CleanupMenu(ContextMenu? menu)
        {
            if (menu is null) return;

            // Clearing PlacementTarget and ItemsSource drops the menu's references to the
            // ListBoxItem and to the cloned items.
            menu.PlacementTarget = null;
            menu.ItemsSource     = null;

            if (menu.Items != null)
            {
                foreach (var item in menu.Items.OfType<MenuItem>())
                {
                    item.Command          = null;
                    item.CommandParameter = null;
                }
            }
        }
    }
}
