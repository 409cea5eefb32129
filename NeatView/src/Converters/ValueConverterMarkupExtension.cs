/*
 * Lets one class act both as a markup extension and as the IValueConverter it provides:
 * ProvideValue returns the instance itself, so each markup use gets a fresh converter, and
 * ConvertBack throws unless it is overridden.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace NeatView.Converters
{
    /// <summary>
    /// A value converter usable straight from markup, e.g. {local:MyConverter}.
    /// </summary>
    public abstract class ValueConverterMarkupExtension<T> : MarkupExtension, IValueConverter where T : class, new()
    {
        public override object ProvideValue(IServiceProvider serviceProvider) => this;

        public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
