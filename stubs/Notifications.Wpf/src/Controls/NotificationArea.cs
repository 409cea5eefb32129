// Replacement for the Notifications.Wpf library (not served on NuGet): the area toasts are placed in.
using System.Windows;
using System.Windows.Controls;

namespace Notifications.Wpf.Controls
{
    public enum NotificationPosition
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }

    /// <summary>
    /// Unlike the library's area, this stub only stores Position and MaxItems; it places and shows
    /// no toasts itself.
    /// </summary>
    public class NotificationArea : Control
    {
        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.Register(nameof(Position), typeof(NotificationPosition), typeof(NotificationArea),
                new PropertyMetadata(NotificationPosition.BottomRight));

        public static readonly DependencyProperty MaxItemsProperty =
            DependencyProperty.Register(nameof(MaxItems), typeof(int), typeof(NotificationArea),
                new PropertyMetadata(int.MaxValue));

        public NotificationPosition Position
        {
            get => (NotificationPosition)GetValue(PositionProperty);
            set => SetValue(PositionProperty, value);
        }

        public int MaxItems
        {
            get => (int)GetValue(MaxItemsProperty);
            set => SetValue(MaxItemsProperty, value);
        }
    }
}
