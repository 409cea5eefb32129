/*
 * Binding converter that returns the ChevronDown resource for true and the ChevronRight resource
 * for null or false.
 */
using System;
using System.Globalization;
using System.Windows.Markup;
using System.Windows;
using NeatView.Converters;

public sealed class ChevronConverter : ValueConverterMarkupExtension<ChevronConverter> {
    public ChevronConverter() { }

    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
        // A non-null value that is not a bool makes the cast throw.
        if (value != null && (bool)value) {
            return Application.Current.FindResource("ChevronDown");
        }

        return Application.Current.FindResource("ChevronRight");
    }
}
