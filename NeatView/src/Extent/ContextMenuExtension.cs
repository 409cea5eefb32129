/*
 * Provides attached flags for context menu items and a CloseOnClick behaviour for buttons placed
 * inside a ContextMenu. IsSeparator and IsAccent only hold values, and ButtonExtensions binds
 * copies of them onto cloned menu items. When CloseOnClick turns true on a Button, each click
 * walks up its ancestors until it meets a ContextMenu and closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NeatView.Extent;

public class ContextMenuExtension
{
    public static readonly DependencyProperty IsSeparatorProperty =
        DependencyProperty.RegisterAttached("IsSeparator", typeof(bool), typeof(ContextMenuExtension),
            new PropertyMetadata(false));

    public static bool GetIsSeparator(DependencyObject element)
    {
        return (bool)element.GetValue(IsSeparatorProperty);
    }

    public static void SetIsSeparator(DependencyObject element, bool value)
    {
        element.SetValue(IsSeparatorProperty, value);
    }

    public static readonly DependencyProperty IsAccentProperty =
        DependencyProperty.RegisterAttached("IsAccent", typeof(bool), typeof(ContextMenuExtension),
            new PropertyMetadata(false));

    public static void SetIsAccent(DependencyObject element, bool value)
    {
        element.SetValue(IsAccentProperty, value);
    }

    public static bool GetIsAccent(DependencyObject element)
    {
        return (bool)element.GetValue(IsAccentProperty);
    }

    // CloseOnClick property implementation
    public static readonly DependencyProperty CloseOnClickProperty =
        DependencyProperty.RegisterAttached("CloseOnClick", typeof(bool), typeof(ContextMenuExtension),
            new PropertyMetadata(false, OnCloseOnClickChanged));

    public static bool GetCloseOnClick(DependencyObject obj)
    {
        return (bool)obj.GetValue(CloseOnClickProperty);
    }

    public static void SetCloseOnClick(DependencyObject obj, bool value)
    {
        obj.SetValue(CloseOnClickProperty, value);
    }

    /// <summary>
    /// Only Buttons are handled; other elements keep the value without any handler. Turning the
    /// flag off removes the handler that was added when it was turned on.
    /// </summary>
    private static void OnCloseOnClickChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is Button button && (bool)e.NewValue)
        {
            // Subscribe to Click event when CloseOnClick is enabled
            button.Click += Button_Click;
        }
        else if (d is Button btn && !(bool)e.NewValue)
        {
            // Unsubscribe when CloseOnClick is disabled
            btn.Click -= Button_Click;
        }
    }

    /// <summary>
    /// If no ContextMenu is found before the chain runs out of parents, the loop ends on null and
    /// nothing is closed.
    /// </summary>
    private static void Button_Click(object sender, RoutedEventArgs e)
    {
        // Walk up the visual tree to find the parent ContextMenu
        DependencyObject current = sender as DependencyObject;
        while (current != null)
        {
            // Check if current element is a ContextMenu
            if (current is ContextMenu contextMenu)
            {
                contextMenu.IsOpen = false;
                // Stops at the nearest ContextMenu, so an outer menu further up stays open.
                break;
            }

            // Try the visual parent first, then the logical parent
            DependencyObject parent = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current);
            current = parent;
        }
    }
}
