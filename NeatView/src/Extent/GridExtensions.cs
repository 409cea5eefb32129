/*
 * Runs an ICommand when an element gets two left-button presses within 500 ms, detected in
 * PreviewMouseLeftButtonDown. The time of the last press is one static field shared by every
 * element that has the property set.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace NeatView.Extent;

public static class GridExtensions
{
    public static readonly DependencyProperty MouseDoubleClickCommandProperty =
        DependencyProperty.RegisterAttached("MouseDoubleClickCommand", typeof(ICommand), typeof(GridExtensions),
            new PropertyMetadata(null, OnMouseDoubleClickCommandChanged));

    public static ICommand GetMouseDoubleClickCommand(DependencyObject obj)
    {
        return (ICommand)obj.GetValue(MouseDoubleClickCommandProperty);
    }

    public static void SetMouseDoubleClickCommand(DependencyObject obj, ICommand value)
    {
        obj.SetValue(MouseDoubleClickCommandProperty, value);
    }

    private static void OnMouseDoubleClickCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is UIElement uiElement)
        {
            if (e.NewValue != null)
            {
                // Removing before adding keeps one subscription when the command is replaced by
                // another.
                uiElement.PreviewMouseLeftButtonDown -= OnMouseLeftButtonDown;
                uiElement.PreviewMouseLeftButtonDown += OnMouseLeftButtonDown;
            }
            else
            {
                uiElement.PreviewMouseLeftButtonDown -= OnMouseLeftButtonDown;
            }
        }
    }

    private static DateTime _lastClickTime;
    private const int DoubleClickMilliseconds = 500;

    private static void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var currentTime = DateTime.Now;
        var timeSinceLastClick = (currentTime - _lastClickTime).TotalMilliseconds;
        // Example: presses at 0 and 300 ms give 300, which is within 500, so the command runs with
        // a null parameter; a third press 200 ms later also runs it, since every press resets the
        // timestamp.
        if (timeSinceLastClick is <= DoubleClickMilliseconds)
        {
            var command = GetMouseDoubleClickCommand(sender as UIElement);
            if (command != null && command.CanExecute(null))
            {
                command.Execute(null);
            }
        }

        _lastClickTime = currentTime;
    }
}
