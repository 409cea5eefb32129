/*
 * Binding converter that shows a DateTime as humanized relative text, or "--" when the bound value
 * is null.
 */
using NeatView.Converters;
using Humanizer;
using System;
using System.Globalization;

public sealed class HumanizedDateConverter : ValueConverterMarkupExtension<HumanizedDateConverter>
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value == null ? "--" : ((DateTime)value).Humanize();
}
