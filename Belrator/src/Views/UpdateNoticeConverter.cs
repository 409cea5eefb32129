/*
 * Produces the localized update notice. A null, non-string or empty version gives the "no new
 * version" text; otherwise the version is formatted into the "new version available" text. It also
 * serves as a multi-binding converter that uses only the first value, and it converts one way
 * only.
 */
using System;
using System.Globalization;
using NeatView.Converters;
using Ixvanix.Common.Localization;
using System.Windows.Data;

namespace Views
{
    public sealed class UpdateNoticeConverter : ValueConverterMarkupExtension<UpdateNoticeConverter>, IMultiValueConverter
    {
        /// <summary>
        /// Example: ["2.1", x] formats "2.1"; a null or empty array passes null, which gives the
        /// "no new version" text.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) => 
            Convert(values is not null && values.Length != 0 ? values[0] : null, targetType, parameter, culture);

        /// <summary>
        /// Throws for any call, since the text cannot be turned back into a version.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            //nothing to make a new thing out of ...
            if(value is not string version || string.IsNullOrEmpty(version))
            {
                return Loc.Get("Settings.Common.Updates.NoNewVersion");
            }

            //return the version pretty
            return string.Format(Loc.Get("Settings.Common.Updates.NewVersionAvailable"), version);
        }
    }
}
