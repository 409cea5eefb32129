using System;
using System.Globalization;
using System.Reflection;
using System.Windows;
using NeatView.Converters;

namespace NeatView.Views.Converters
{
  /// <summary>
  /// Converter to calc a content margin from a header height.
  /// The height is used as top margin, all other sides get a margin of 1.
  /// </summary>
  [Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
  class ContentMarginConverter : ValueConverterMarkupExtension<ContentMarginConverter>
  {
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      // Any value that is not a double, including null, yields a zero margin.
      var heightValue = value as double?;
      if (!heightValue.HasValue)
      {
        return new Thickness(0.0);
      }

      // A header height of 24 gives a margin of 1,24,1,1: the header height on top and 1 on the
      // other sides.
      return new Thickness(1.0, heightValue.Value, 1.0, 1.0);
    }
  }
}
