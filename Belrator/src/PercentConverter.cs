/*
 * Formats a numeric binding value as a two-decimal percentage string, showing "--" for null or
 * unset values.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using NeatView.Converters;

public sealed class PercentConverter : ValueConverterMarkupExtension<PercentConverter> {
    public PercentConverter() { }

    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
        if (value == null || value == DependencyProperty.UnsetValue)
            return "--";

        try {
            // Unboxing succeeds only for a boxed decimal, so an int 5 lands in the catch and
            // becomes "5.00%".
            var d = (decimal)value;
            return d.ToString("0.00") + "%";
        } catch {
            return System.Convert.ToDouble(value).ToString("0.00") + "%";
        }
    }
}
