/*
 * Joins a non-empty List<string> with commas, so ["a", "b"] becomes "a, b". Null, an empty list or
 * any other type gives "None".
 */
using NeatView.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

public sealed class ListToStringConverter : ValueConverterMarkupExtension<ListToStringConverter>
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is List<string> items && CollectionExtensions.HasItems(items))
            return string.Join(", ", items);
        return "None";
    }
}
