/*
 * Binding converter that collapses an element when its bound value is null and shows it for any
 * other value, even an empty string.
 */
using NeatView.Converters;
using System;
using System.Globalization;
using System.Windows;

public sealed class NullToVisibilityConverter : ValueConverterMarkupExtension<NullToVisibilityConverter>
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is null ? Visibility.Collapsed : (object)Visibility.Visible;
}
