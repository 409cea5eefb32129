/*
 * Maps a boxed true to Visible and anything else, including null or non-bool values, to Hidden,
 * which still reserves layout space.
 */
using System;
using System.Globalization;
using System.Windows;
using NeatView.Converters;

namespace Views
{
    public sealed class BoolToVisibilityConverter : ValueConverterMarkupExtension<BoolToVisibilityConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is true ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
