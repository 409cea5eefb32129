/*
 * Stores two values on any element through attached properties: a scroll bar size held as a long
 * with a default of 0, and a ShowOnTopOfContent flag with a default of false. Nothing here reacts
 * when either value changes. The getters and setters only read and write the values for other code
 * or XAML to use.
 */
using System.Windows;

namespace NeatView.Extent
{
    public static class ScrollViewerExtensions
    {
        /// <summary>
        /// Registered as long, so any value supplied must be a long, and GetScrollBarSize unboxes
        /// it with a direct long cast.
        /// </summary>
        public static readonly DependencyProperty ScrollBarSizeProperty = DependencyProperty.RegisterAttached("ScrollBarSize", typeof(long), typeof(ScrollViewerExtensions),
            new PropertyMetadata(0L));
        public static readonly DependencyProperty ShowOnTopOfContentProperty = DependencyProperty.RegisterAttached("ShowOnTopOfContent", typeof(bool), typeof(ScrollViewerExtensions), new PropertyMetadata(false));

        public static void SetScrollBarSize(DependencyObject element, long value)
        {
            element.SetValue(ScrollBarSizeProperty, value);
        }
        public static long GetScrollBarSize(DependencyObject element)
        {
            return (long)element.GetValue(ScrollBarSizeProperty);
        }
        public static void SetShowOnTopOfContent(DependencyObject element, bool value)
        {
            element.SetValue(ShowOnTopOfContentProperty, value);
        }
        public static bool GetShowOnTopOfContent(DependencyObject element)
        {
            return (bool)element.GetValue(ShowOnTopOfContentProperty);
        }
    }
}
