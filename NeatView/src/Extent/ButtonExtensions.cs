/*
 * Attaches extra behaviour and look settings to WPF buttons through attached properties, most of
 * which only store a value with a default. A few property callbacks hook Click handlers: one opens
 * a DialogViewModel inside a Popup, one builds a fresh ContextMenu from cloned items on each
 * click, and others flip an enclosing Expander or the attached IsChecked flag. The two async
 * helpers swap a button's Image or Content for a while and then restore it. They use static
 * per-button dictionaries that keep the first original and a token naming the latest call, so
 * overlapping calls restore only once.
 */
using GalaSoft.MvvmLight.Command;
using NeatView.Controls;
using NeatView.Enum;
using NeatView.Misc;
using NeatView.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace NeatView.Extent
{
    public class ButtonExtensions
    {
        /// <summary>
        /// Holds the menu opened by Button_ClickHandler for each button, so a later click can close
        /// it first; the entry is dropped when that menu closes.
        /// </summary>
        private static readonly Dictionary<Button, ContextMenu> _activeMenus = new Dictionary<Button, ContextMenu>();

        /// <summary>
        /// Image value seen before the first of any overlapping TemporarilyChangeIconAsync calls,
        /// kept until the last of them restores it.
        /// </summary>
        private static readonly Dictionary<Button, object> _originalIcons = new Dictionary<Button, object>();
        /// <summary>
        /// Newest call's token per button; a call restores only if its token is still stored here
        /// when its delay ends.
        /// </summary>
        private static readonly Dictionary<Button, object> _iconSwapTokens = new Dictionary<Button, object>();
        /// <summary>
        /// Content counterpart of the two icon dictionaries, used the same way by
        /// TemporarilyChangeContentAsync.
        /// </summary>
        private static readonly Dictionary<Button, object> _originalContents = new Dictionary<Button, object>();
        private static readonly Dictionary<Button, object> _contentSwapTokens = new Dictionary<Button, object>();

        /// <summary>
        /// Plain value holder with no callback; like most properties below, it only stores a value
        /// for whatever reads it.
        /// </summary>
        public static readonly DependencyProperty HotKeyTextProperty =
            DependencyProperty.RegisterAttached("HotKeyText", typeof(string), typeof(ButtonExtensions),
                new PropertyMetadata(null));

        /// <summary>
        /// Reads and writes CornerRadiusProperty, which is registered further down with a default
        /// of 5 on every corner.
        /// </summary>
        public static void SetCornerRadius(UIElement element, CornerRadius value)
        {
            element.SetValue(CornerRadiusProperty, value);
        }

        public static CornerRadius GetCornerRadius(UIElement element)
        {
            return (CornerRadius)element.GetValue(CornerRadiusProperty);
        }

        public static void SetHotKeyText(DependencyObject element, string value)
        {
            element.SetValue(HotKeyTextProperty, value);
        }

        public static string GetHotKeyText(DependencyObject element)
        {
            return (string)element.GetValue(HotKeyTextProperty);
        }

        public static readonly DependencyProperty ButtonTypeProperty =
            DependencyProperty.RegisterAttached("ButtonType", typeof(ButtonType), typeof(ButtonExtensions),
                new PropertyMetadata(ButtonType.Default));

        public static void SetButtonType(DependencyObject element, ButtonType value)
        {
            element.SetValue(ButtonTypeProperty, value);
        }

        public static ButtonType GetButtonType(DependencyObject element)
        {
            return (ButtonType)element.GetValue(ButtonTypeProperty);
        }

        public static readonly DependencyProperty HideDropDownIconProperty =
           DependencyProperty.RegisterAttached("HideDropDownIcon", typeof(bool), typeof(ButtonExtensions),
               new PropertyMetadata(false));

        public static void SetHideDropDownIcon(DependencyObject element, bool value)
        {
            element.SetValue(HideDropDownIconProperty, value);
        }

        public static bool GetHideDropDownIcon(DependencyObject element)
        {
            return (bool)element.GetValue(HideDropDownIconProperty);
        }

        public static readonly DependencyProperty NoRoundedCornersProperty =
           DependencyProperty.RegisterAttached("NoRoundedCorners", typeof(bool), typeof(ButtonExtensions),
               new PropertyMetadata(false));

        public static void SetNoRoundedCorners(DependencyObject element, bool value)
        {
            element.SetValue(NoRoundedCornersProperty, value);
        }

        public static bool GetNoRoundedCorners(DependencyObject element)
        {
            return (bool)element.GetValue(NoRoundedCornersProperty);
        }

        public static readonly DependencyProperty ScaleOnHoverProperty =
          DependencyProperty.RegisterAttached("ScaleOnHover", typeof(bool), typeof(ButtonExtensions),
              new PropertyMetadata(false));

        public static void SetScaleOnHover(DependencyObject element, bool value)
        {
            element.SetValue(ScaleOnHoverProperty, value);
        }

        public static bool GetScaleOnHover(DependencyObject element)
        {
            return (bool)element.GetValue(ScaleOnHoverProperty);
        }

        public static readonly DependencyProperty ButtonColorProperty =
            DependencyProperty.RegisterAttached("ButtonColor", typeof(ButtonColor), typeof(ButtonExtensions),
                new PropertyMetadata(ButtonColor.None));

        public static void SetButtonColor(DependencyObject element, ButtonColor value)
        {
            element.SetValue(ButtonColorProperty, value);
        }

        public static ButtonColor GetButtonColor(DependencyObject element)
        {
            return (ButtonColor)element.GetValue(ButtonColorProperty);
        }

        /// <summary>
        /// A uniform radius of 5 is what GetCornerRadius returns when nothing has been set.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(ButtonExtensions),
                new FrameworkPropertyMetadata(new CornerRadius(5)));

        /// <summary>
        /// Setting a DialogViewModel turns the button into a popup opener through
        /// PopupDialogChangedCallback.
        /// </summary>
        public static readonly DependencyProperty PopupDialogProperty = DependencyProperty.RegisterAttached(
            "PopupDialog", typeof(DialogViewModel), typeof(ButtonExtensions),
            new PropertyMetadata(null, PopupDialogChangedCallback));

        public static DialogViewModel GetPopupDialog(DependencyObject obj)
        {
            return (DialogViewModel)obj.GetValue(PopupDialogProperty);
        }

        public static void SetPopupDialog(DependencyObject obj, DialogViewModel value)
        {
            obj.SetValue(PopupDialogProperty, value);
        }

        public static readonly DependencyProperty MouseOverBrushProperty = DependencyProperty.RegisterAttached(
            "MouseOverBrush", typeof(Brush), typeof(ButtonExtensions),
            new PropertyMetadata(null));

        public static void SetMouseOverBrush(DependencyObject element, Brush value)
        {
            element.SetValue(MouseOverBrushProperty, value);
        }

        public static Brush GetMouseOverBrush(DependencyObject element)
        {
            return (Brush)element.GetValue(MouseOverBrushProperty);
        }

        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.RegisterAttached(
            "IsBusy", typeof(bool), typeof(ButtonExtensions),
            new PropertyMetadata(false));

        public static void SetIsBusy(DependencyObject element, bool value)
        {
            element.SetValue(IsBusyProperty, value);
        }

        public static bool GetIsBusy(DependencyObject element)
        {
            return (bool)element.GetValue(IsBusyProperty);
        }

        public static readonly DependencyProperty IsAccentProperty = DependencyProperty.RegisterAttached(
                    "IsAccent", typeof(bool), typeof(ButtonExtensions),
                    new PropertyMetadata(false));

        public static void SetIsAccent(DependencyObject element, bool value)
        {
            element.SetValue(IsAccentProperty, value);
        }

        public static bool GetIsAccent(DependencyObject element)
        {
            return (bool)element.GetValue(IsAccentProperty);
        }

        /// <summary>
        /// A non-null source switches the button from its regular ContextMenu to a menu built anew
        /// on each click by Button_ClickHandler.
        /// </summary>
        public static readonly DependencyProperty ContextMenuItemsSourceProperty =
            DependencyProperty.RegisterAttached("ContextMenuItemsSource", typeof(IEnumerable), typeof(ButtonExtensions),
                new PropertyMetadata(null, ContextMenuItemsPropertyChangedCallback));

        public static void SetContextMenuItemsSource(DependencyObject element, IEnumerable value)
        {
            element.SetValue(ContextMenuItemsSourceProperty, value);
        }

        public static IEnumerable GetContextMenuItemsSource(DependencyObject element)
        {
            return (IEnumerable)element.GetValue(ContextMenuItemsSourceProperty);
        }

        /// <summary>
        /// Despite the name, when not null this value becomes the CommandParameter of every cloned
        /// Misc.MenuItem.
        /// </summary>
        public static readonly DependencyProperty ContextMenuItemCommandPropertyProperty =
            DependencyProperty.RegisterAttached("ContextMenuItemCommandProperty", typeof(object), typeof(ButtonExtensions),
                new PropertyMetadata(null));

        public static void SetContextMenuItemCommandProperty(DependencyObject element, object value)
        {
            element.SetValue(ContextMenuItemCommandPropertyProperty, value);
        }

        public static object GetContextMenuItemCommandProperty(DependencyObject element)
        {
            return element.GetValue(ContextMenuItemCommandPropertyProperty);
        }

        /// <summary>
        /// Setting this wires a Click handler that flips the attached IsChecked value.
        /// </summary>
        public static readonly DependencyProperty IsToggleButtonProperty = DependencyProperty.RegisterAttached(
            "IsToggleButton", typeof(bool), typeof(ButtonExtensions),
            new PropertyMetadata(false, IsToogleButtonChangedCallback));

        public static void SetIsToggleButton(DependencyObject element, bool value)
        {
            element.SetValue(IsToggleButtonProperty, value);
        }

        public static bool GetIsToggleButton(DependencyObject element)
        {
            return (bool)element.GetValue(IsToggleButtonProperty);
        }

        public static readonly DependencyProperty IsExpanderButtonProperty =
            DependencyProperty.RegisterAttached("IsExpanderButton", typeof(bool), typeof(ButtonExtensions),
                new PropertyMetadata(false, IsExpanderButtonChangedCallback));

        public static void SetIsExpanderButton(DependencyObject element, bool value)
        {
            element.SetValue(IsExpanderButtonProperty, value);
        }

        public static bool GetIsExpanderButton(DependencyObject element)
        {
            return (bool)element.GetValue(IsExpanderButtonProperty);
        }

        public static readonly DependencyProperty IsBorderlessProperty = DependencyProperty.RegisterAttached(
            "IsBorderless", typeof(bool), typeof(ButtonExtensions),
            new PropertyMetadata(false));

        public static void SetIsBorderless(DependencyObject element, bool value)
        {
            element.SetValue(IsBorderlessProperty, value);
        }

        public static bool GetIsBorderless(DependencyObject element)
        {
            return (bool)element.GetValue(IsBorderlessProperty);
        }

        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.RegisterAttached(
            "IsChecked", typeof(bool), typeof(ButtonExtensions),
            new PropertyMetadata(false));

        public static void SetIsChecked(DependencyObject element, bool value)
        {
            element.SetValue(IsCheckedProperty, value);
        }

        public static bool GetIsChecked(DependencyObject element)
        {
            return (bool)element.GetValue(IsCheckedProperty);
        }

        public static readonly DependencyProperty HighlightBaseColorProperty = DependencyProperty.RegisterAttached(
            "HighlightBaseColor", typeof(Brush), typeof(ButtonExtensions),
            new PropertyMetadata(null));

        public static void SetHighlightBaseColor(DependencyObject element, Brush value)
        {
            element.SetValue(HighlightBaseColorProperty, value);
        }

        public static Brush GetHighlightBaseColor(DependencyObject element)
        {
            return (Brush)element.GetValue(HighlightBaseColorProperty);
        }

        /// <summary>
        /// The default is written as 0.0 because an int 0 would not match the double property type
        /// and registration would throw.
        /// </summary>
        public static readonly DependencyProperty HighlightProperty = DependencyProperty.RegisterAttached(
            "Highlight", typeof(double), typeof(ButtonExtensions),
            new PropertyMetadata(0.0));

        public static void SetHighlight(DependencyObject element, double value)
        {
            element.SetValue(HighlightProperty, value);
        }

        public static double GetHighlight(DependencyObject element)
        {
            return (double)element.GetValue(HighlightProperty);
        }

        public static readonly DependencyProperty ImageProperty = DependencyProperty.RegisterAttached(
            "Image", typeof(object), typeof(ButtonExtensions),
            new PropertyMetadata(null));

        public static void SetImage(DependencyObject element, object value)
        {
            element.SetValue(ImageProperty, value);
        }

        public static object GetImage(DependencyObject element)
        {
            return element.GetValue(ImageProperty);
        }

        /// <summary>
        /// Set to true by the PopupDialog and ContextMenuItemsSource callbacks when they attach
        /// their click behaviour, and back to false when the items source is cleared.
        /// </summary>
        public static readonly DependencyProperty DropdownArrowProperty = DependencyProperty.RegisterAttached(
          "DropdownArrow", typeof(bool), typeof(ButtonExtensions),
          new PropertyMetadata(false));

        public static void SetDropdownArrow(DependencyObject element, bool value)
        {
            element.SetValue(DropdownArrowProperty, value);
        }

        public static bool GetDropdownArrow(DependencyObject element)
        {
            return (bool)element.GetValue(DropdownArrowProperty);
        }

        public static readonly DependencyProperty IsNonFlatProperty = DependencyProperty.RegisterAttached(
            "IsNonFlat", typeof(bool), typeof(ButtonExtensions),
            new PropertyMetadata(false));

        public static void SetIsNonFlat(DependencyObject element, bool value)
        {
            element.SetValue(IsNonFlatProperty, value);
        }

        public static bool GetIsNonFlat(DependencyObject element)
        {
            return (bool)element.GetValue(IsNonFlatProperty);
        }

        public static readonly DependencyProperty CustomContentProperty = DependencyProperty.RegisterAttached(
            "CustomContent", typeof(bool), typeof(ButtonExtensions),
            new PropertyMetadata(false));

        public static void SetCustomContent(DependencyObject element, bool value)
        {
            element.SetValue(CustomContentProperty, value);
        }

        public static bool GetCustomContent(DependencyObject element)
        {
            return (bool)element.GetValue(CustomContentProperty);
        }

        private static void PopupDialogChangedCallback(DependencyObject source, DependencyPropertyChangedEventArgs args)
        {
            if (source is not Button sender)
                return;

            // Wiring happens only when the property goes from null to a dialog; any later change
            // returns here without touching the handler already added.
            if (args.OldValue != null)
            {
                return;
            }

            sender.SetValue(DropdownArrowProperty, args.NewValue != null);
            // Disables the button's regular ContextMenu service.
            sender.SetValue(ContextMenuService.IsEnabledProperty, false);

            if (args.NewValue is DialogViewModel dialog)
            {
                // Each click builds a new Popup around a SubDialogOverlay that shows the dialog,
                // and stores that popup on dialog.RelatedPopup before opening it.
                sender.Click += (o, eventArgs) =>
                {
                    var popup = new Popup();
                    dialog.RelatedPopup = popup;

                    var subdialog = new SubDialogOverlay();

                    var adornerDecorator = new Border
                    {
                        Child = subdialog,
                        Padding = new Thickness(8)
                    };
                    // FindResource throws when the key is missing from application resources; a
                    // resource that is not a Style leaves Style null.
                    adornerDecorator.Style = Application.Current.FindResource("PopupBorderAdornerStyle") as Style;
                    popup.Child = adornerDecorator;
                    popup.AllowsTransparency = true;

                    // The dialog is placed in the overlay before the popup opens, so its content
                    // is in place when it first shows.
                    subdialog.ShowStaticDialog(dialog);
                    popup.PlacementTarget = sender;
                    // StaysOpen false lets a click outside the popup close it; PlacementTarget
                    // anchors it to the button.
                    popup.StaysOpen = false;

                    popup.IsOpen = true;
                };
            }
        }

        private static void IsExpanderButtonChangedCallback(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (d is not Button buttonSource)
            {
                return;
            }

            // Each click looks up an Expander through GuiUtils.FindParent and inverts its
            // IsExpanded; with none found, nothing happens.
            buttonSource.Click += (o, eventArgs) =>
            {
                var expander = GuiUtils.FindParent<Expander>(buttonSource);
                if (expander != null)
                    expander.IsExpanded = !expander.IsExpanded;
            };
        }

        private static void IsToogleButtonChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Button button)
            {
                return;
            }

            button.Click += (o, eventArgs) =>
            {
                var isChecked = GetIsChecked(d);
                // SetCurrentValue keeps any binding on IsChecked in place, where SetValue would
                // replace it with a local value; UpdateSource then writes the new value to the
                // bound source at once, also for bindings that only update explicitly.
                button.SetCurrentValue(IsCheckedProperty, !isChecked);
                button.GetBindingExpression(IsCheckedProperty)?.UpdateSource();
            };
        }

        private static void ContextMenuItemsPropertyChangedCallback(DependencyObject source,
            DependencyPropertyChangedEventArgs args)
        {
            if (source is not Button button)
            {
                return;
            }

            // Removing first keeps a single subscription when the source is replaced by another
            // non-null value.
            button.Click -= Button_ClickHandler;

            // Clearing the source hides the dropdown arrow and gives the button its regular
            // ContextMenu back.
            if (args.NewValue == null)
            {
                button.SetValue(DropdownArrowProperty, false);
                button.SetValue(ContextMenuService.IsEnabledProperty, true);
                return;
            }

            button.SetValue(DropdownArrowProperty, true);
            button.SetValue(ContextMenuService.IsEnabledProperty, false);
            button.Click += Button_ClickHandler;
        }

        private static void Button_ClickHandler(object sender, RoutedEventArgs eventArgs)
        {
            if (sender is not Button button)
            {
                return;
            }

            // Update the target to ensure we're reading the latest items
            button.GetBindingExpression(ContextMenuItemsSourceProperty)?.UpdateTarget();

            // A menu still recorded for this button is closed and emptied before a new one is
            // built, so at most one generated menu per button is tracked.
            if (_activeMenus.TryGetValue(button, out var oldMenu))
            {
                oldMenu.IsOpen = false;
                CleanupMenu(oldMenu);
                _activeMenus.Remove(button);
            }

            // Items are read after the UpdateTarget above; a null source leaves no menu open.
            var items = GetContextMenuItemsSource(button);
            if (items == null)
                return;

            // Clone source items to prevent circular references when WPF links the items to a ContextMenu.
            // WPF MenuItems can only belong to one parent.
            var clonedItems = CloneMenuItems(items, GetContextMenuItemCommandProperty(button));

            // CloneMenuItems is an iterator, so the copies are produced as the menu enumerates its
            // ItemsSource.
            var contextMenu = new ContextMenu
            {
                ItemsSource = clonedItems,
                PlacementTarget = button
            };

            // Clean up when menu closes to prevent memory leaks
            contextMenu.Closed += (s, _) =>
            {
                // Runs for any close, such as a click on an item or outside the menu, so the
                // dictionary does not keep a closed menu.
                CleanupMenu((ContextMenu)s);
                _activeMenus.Remove(button);
            };

            _activeMenus[button] = contextMenu;
            contextMenu.IsOpen = true;
            // Marking the Click handled stops it from routing further up the tree.
            eventArgs.Handled = true;
        }

        /// <summary>
        /// Yields a new Misc.MenuItem copy for each Misc.MenuItem in the source and passes every
        /// other item through unchanged. A non-null commandParameter replaces each copy's own
        /// CommandParameter; for example, a button-level parameter holding a row object sends that
        /// row to every item's command.
        /// </summary>
        private static IEnumerable CloneMenuItems(IEnumerable sourceItems, object commandParameter)
        {
            foreach (var i in sourceItems)
            {
                if (i is Misc.MenuItem mItem)
                {
                    var newItem = new Misc.MenuItem
                    {
                        Header = mItem.Header,
                        Command = mItem.Command,
                        CommandParameter = commandParameter ?? mItem.CommandParameter,
                        Icon = mItem.Icon,
                        ExtraItems = mItem.ExtraItems,
                        IsCombined = mItem.IsCombined,
                        CombinedItems = mItem.CombinedItems,
                        RequiredTierBadge = mItem.RequiredTierBadge
                    };

                    // Bind our custom attached properties that might be checked in the template
                    newItem.SetBinding(ContextMenuExtension.IsSeparatorProperty, new System.Windows.Data.Binding
                    {
                        Source = mItem,
                        Path = new PropertyPath(ContextMenuExtension.IsSeparatorProperty),
                        Mode = System.Windows.Data.BindingMode.OneWay
                    });
                    // IsAccent, and IsChecked below, follow the source item one way, so changes on
                    // the source show on the copy while the menu is open.
                    newItem.SetBinding(ContextMenuExtension.IsAccentProperty, new System.Windows.Data.Binding
                    {
                        Source = mItem,
                        Path = new PropertyPath(ContextMenuExtension.IsAccentProperty),
                        Mode = System.Windows.Data.BindingMode.OneWay
                    });
                    // Bind IsChecked for toggle items
                    newItem.SetBinding(System.Windows.Controls.MenuItem.IsCheckedProperty, new System.Windows.Data.Binding
                    {
                        Source = mItem,
                        Path = new PropertyPath(System.Windows.Controls.MenuItem.IsCheckedProperty),
                        Mode = System.Windows.Data.BindingMode.OneWay
                    });

                    yield return newItem;
                }
                else
                {
                    // Yield the item as-is if it's not a MenuItem
                    yield return i;
                }
            }
        }

        /// <summary>
        /// Detaches the menu from its button and its items; called both when a new click replaces a
        /// menu and when a menu closes, and a null menu is ignored.
        /// </summary>
        private static void CleanupMenu(ContextMenu menu)
        {
            if (menu == null)
                return;

            menu.PlacementTarget = null;
            menu.ItemsSource = null;

            // Clean up command references in menu items
            if (menu.Items != null)
            {
                // Only Misc.MenuItem entries have their command references cleared; other items
                // are left as they are.
                foreach (var item in menu.Items.OfType<Misc.MenuItem>())
                {
                    item.Command = null;
                    item.CommandParameter = null;
                }
            }
        }

        /// <summary>
        /// Shows a FlatIcon in the button's Image for durationMs, then puts the original back.
        /// Example: call A at 0 ms saves icon X and stores token a; call B at 500 ms finds X
        /// already saved and stores token b; A wakes at 1000 ms, sees b and returns; B wakes at
        /// 1500 ms, restores X and clears the width.
        /// </summary>
        public static async Task TemporarilyChangeIconAsync(Button button, string temporaryIconName, string hexColor = null,
            int durationMs = 1000, int iconSize = 16)
        {
            var originalIcon = GetImage(button);
            // Freeze button width to prevent resizing when icon changes
            button.Width = button.ActualWidth;
            // FlatIcon.Get builds the icon, whose size is then forced to iconSize in both
            // directions, 16 by default.
            var newIcon = FlatIcon.Get(temporaryIconName);
            newIcon.Width = iconSize;
            newIcon.Height = iconSize;
            if (!string.IsNullOrEmpty(hexColor))
            {
                // ColorConverter accepts text such as #RRGGBB or a named color and throws on
                // unparseable text, before the image is changed.
                var converted = (Color)ColorConverter.ConvertFromString(hexColor);
                newIcon.Color = new SolidColorBrush(converted);
            }

            // An earlier unfinished call already holds the true original; the current Image is
            // then that call's temporary icon and must not be saved.
            if (_originalIcons.TryGetValue(button, out var savedIcon))
                originalIcon = savedIcon;
            else
                _originalIcons[button] = originalIcon;
            var token = new object();
            _iconSwapTokens[button] = token;

            SetImage(button, newIcon);
            await Task.Delay(durationMs);
            // A newer call has replaced the token, so that call owns the restore.
            if (!_iconSwapTokens.TryGetValue(button, out var latest) || latest != token)
                return;
            _iconSwapTokens.Remove(button);
            _originalIcons.Remove(button);
            SetImage(button, originalIcon);
            // Setting UnsetValue clears the local Width set at the start, so layout sizes the
            // button again.
            button.SetValue(FrameworkElement.WidthProperty, DependencyProperty.UnsetValue);
        }

        /// <summary>
        /// Uses the same swap-and-restore scheme as TemporarilyChangeIconAsync, applied to Content.
        /// The restore sits in finally, so it also runs when Task.Delay throws, for example on a
        /// negative duration other than -1.
        /// </summary>
        public static async Task TemporarilyChangeContentAsync(
            Button button,
            object temporaryContent,
            int durationMs = 1000,
            bool preserveWidth = true)
        {
            if (button == null)
                throw new ArgumentNullException(nameof(button));
            var originalContent = button.Content;
            // With preserveWidth false the button is free to resize to fit the temporary content.
            if (preserveWidth)
            {
                // Freeze button width to prevent resizing when content changes
                button.Width = button.ActualWidth;
            }

            // Keeps the content from before the first overlapping call rather than another call's
            // temporary content.
            if (_originalContents.TryGetValue(button, out var savedContent))
                originalContent = savedContent;
            else
                _originalContents[button] = originalContent;
            var token = new object();
            _contentSwapTokens[button] = token;

            button.Content = temporaryContent;
            try
            {
                await Task.Delay(durationMs);
            }
            finally
            {
                // Only the call whose token is still the latest restores content and width;
                // earlier calls end here without changes.
                if (_contentSwapTokens.TryGetValue(button, out var latest) && latest == token)
                {
                    _contentSwapTokens.Remove(button);
                    _originalContents.Remove(button);
                    button.Content = originalContent;
                    if (preserveWidth)
                    {
                        button.SetValue(FrameworkElement.WidthProperty, DependencyProperty.UnsetValue);
                    }
                }
            }
        }
    }
}
