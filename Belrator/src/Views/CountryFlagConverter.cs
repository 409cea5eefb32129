/*
 * Turns a country code string into a BitmapImage from the application's flag resources, using the
 * lower-cased code as the file name; for example "DE" becomes ".../Countries/de.png". Null,
 * non-string or empty input gives null.
 */
using System;
using System.Globalization;
using System.Windows.Media.Imaging;
using NeatView.Converters;
using Ixvanix.Common.Localization;

namespace Views
{
    public sealed class CountryFlagConverter : ValueConverterMarkupExtension<CountryFlagConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not string code || string.IsNullOrEmpty(code))
            {
                return null;
            }

            try
            {
                return new BitmapImage(new Uri($"pack://application:,,,/Belrator;component/Resources/Images/Countries/{code.ToLowerInvariant()}.png", UriKind.Absolute));
            }
            catch
            {
                return null;
            }
        }
    }
}
