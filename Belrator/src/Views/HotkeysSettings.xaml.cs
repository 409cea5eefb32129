/*
 * Lets the user edit hotkeys by switching each HotkeyItemViewModel's IsEditing flag. Clicking an
 * item's text turns editing on and focuses the HotkeyBox in the same panel; losing keyboard focus
 * turns it off. Tab and Escape pressed inside a HotkeyBox are caught in the tunnelling preview
 * event and marked handled, so they move or drop focus.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Views;
using NeatView.Controls;
using NeatView.Misc;
using NeatView.ViewModels;

namespace Views {
        internal sealed partial class HotkeysSettingsView : System.Windows.Controls.UserControl
        {
            internal HotkeysSettingsView(HotKeySettingsViewModel viewModel)
            {
                DataContext = viewModel;
                InitializeComponent();
            }

            /// <summary>
            /// Both the sender and its DataContext must match; otherwise the click is left
            /// unhandled and passes on.
            /// </summary>
            private void OnHotkeyTextMouseLeftButtonDown(object sender, MouseButtonEventArgs args)
            {
                if (!(sender is FrameworkElement fe) || !(fe.DataContext is HotkeyItemViewModel item))
                {
                    return;
                }

                item.IsEditing = true;

                if (VisualTreeHelper.GetParent(fe) is Panel panel)
                {
                    var hotkeyBox = panel.Children.OfType<HotkeyBox>().FirstOrDefault();
                    if (hotkeyBox != null)
                    {
                        // Queued on the dispatcher so focus is requested after this mouse event
                        // and the IsEditing change have been processed.
                        _ = hotkeyBox.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            _ = hotkeyBox.Focus();
                        }));
                    }
                }

                // Marked handled so parent elements don't also act on this click.
                args.Handled = true;
            }

            /// <summary>
            /// Returns false when there is no enclosing TabControl, no selected item, no generated
            /// container, or Focus refuses.
            /// </summary>
            private static bool FocusSelectedTab(DependencyObject element)
            {
                if (NeatView.Misc.GuiUtils.FindParent<TabControl>(element) is TabControl tabControl && tabControl.SelectedItem != null && tabControl.ItemContainerGenerator.ContainerFromItem(tabControl.SelectedItem) is UIElement container)
                {
                    return container.Focus();
                }

                return false;
            }

            /// <summary>
            /// Walks up the visual parents from a key event's source, which may be an element
            /// inside the HotkeyBox; returns null at the root.
            /// </summary>
            private static HotkeyBox FindHotkeyBox(DependencyObject element)
            {
                while (element != null && !(element is HotkeyBox))
                {
                    element = VisualTreeHelper.GetParent(element);
                }

                return element as HotkeyBox;
            }

            /// <summary>
            /// Any loss of keyboard focus ends editing, including focus moved away by Tab or Escape
            /// below.
            /// </summary>
            private void OnHotkeyLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs args)
            {
                if (sender is FrameworkElement fe && fe.DataContext is HotkeyItemViewModel item)
                {
                    item.IsEditing = false;
                }
            }

            /// <summary>
            /// Keys other than Tab and Escape are left untouched for the HotkeyBox to handle.
            /// </summary>
            private void OnHotkeyPreviewKeyDown(object sender, KeyEventArgs args)
            {
                if (!((args.OriginalSource as HotkeyBox ?? FindHotkeyBox(args.OriginalSource as DependencyObject)) is HotkeyBox hotkeyBox))
                {
                    return;
                }

                switch (args.Key)
                {
                    case Key.Tab:
                        // The modifier check is exact: Shift alone moves back, but Shift plus Ctrl
                        // gives ModifierKeys.Shift | Control and moves forward.
                        hotkeyBox.MoveFocus(new TraversalRequest((Keyboard.Modifiers == ModifierKeys.Shift) ? (FocusNavigationDirection.Previous) : (FocusNavigationDirection.Next)));
                        args.Handled = true;
                        break;
                    case Key.Escape:
                        // Focus goes to the selected tab's container so LostKeyboardFocus ends
                        // editing; if that fails, focus is cleared entirely.
                        if (!FocusSelectedTab(hotkeyBox))
                        {
                            Keyboard.ClearFocus();
                        }

                        args.Handled = true;
                        break;
                }
            }
        }
    }
