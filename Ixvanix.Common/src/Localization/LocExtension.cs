/*
 * XAML markup extension that turns a key into a one-way binding on the indexer of Loc.Current, so
 * the text refreshes whenever the proxy reports an indexer change; an empty key yields an empty
 * string and no binding.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace Ixvanix.Common.Localization
{
    [MarkupExtensionReturnType(typeof(string))]
    public class LocExtension : MarkupExtension
    {
        public LocExtension()
        {
        }

        public LocExtension(string key)
        {
            Key = key;
        }

        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (string.IsNullOrEmpty(Key)) return string.Empty;

            var binding = new Binding($"[{Key}]")
            {
                Source = Loc.Current,
                Mode = BindingMode.OneWay
            };
            return binding.ProvideValue(serviceProvider);
        }
    }
}
