/*
 * Declares an attached double ContentHeight with no callback. Because no metadata is given, an
 * element without a set value returns 0.0, the default of double.
 */
using System.Windows;

namespace NeatView.Extent;

public static class ComboBoxExtensions
{
    public static readonly DependencyProperty ContentHeightProperty =
        DependencyProperty.RegisterAttached("ContentHeight", typeof(double), typeof(ComboBoxExtensions));

    public static void SetContentHeight(DependencyObject element, double value)
    {
        element.SetValue(ContentHeightProperty, value);
    }

    public static double GetContentHeight(DependencyObject element)
    {
        return (double)element.GetValue(ContentHeightProperty);
    }
}
