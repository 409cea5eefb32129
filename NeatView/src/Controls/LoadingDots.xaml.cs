/*
 * Code-behind for a XAML loading indicator. It registers DotSize, an attached double property with
 * a default of 0 that any element can carry.
 */
using System.Windows;

namespace NeatView.Controls;

public partial class LoadingDots
{
    public static readonly DependencyProperty DotSizeProperty =
        DependencyProperty.RegisterAttached("DotSize", typeof(double), typeof(LoadingDots), new PropertyMetadata(0.0));

    public static void SetDotSize(DependencyObject element, double value)
    {
        element.SetValue(DotSizeProperty, value);
    }

    public static double GetDotSize(DependencyObject element)
    {
        return (double)element.GetValue(DotSizeProperty);
    }

    public LoadingDots()
    {
        InitializeComponent();
    }
}
