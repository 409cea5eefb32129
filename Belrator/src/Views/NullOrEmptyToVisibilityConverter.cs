/*
 * Gives Collapsed when the bound value is null, an empty string or not a string at all (the "as"
 * cast yields null), and Visible otherwise.
 */
using NeatView.Converters;
using System;
using System.Windows;
using System.Windows.Markup;

namespace Views {
        public sealed class NullOrEmptyToVisibilityConverter : ValueConverterMarkupExtension<NullOrEmptyToVisibilityConverter>
        {
            public NullOrEmptyToVisibilityConverter()
            {
            }

            public override object Convert(object value, Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
            {
                return string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }
