/*
 * Supplies localized strings in XAML by turning a key into a one-way binding on the indexer of
 * NeatLoc.Current. A built-in table of English defaults serves as the fallback when the binding
 * cannot resolve or the indexer returns null. A key missing from that table falls back to the key
 * text itself.
 */
using System;
using System.Windows.Markup;
using System.Windows.Data;

namespace NeatView.Misc
{
    /// <summary>
    /// Defaults used when no locale pack overrides a key; without a default the bare key would show.
    /// </summary>
    internal static class NeatLocDefaults
    {
        /// <summary>
        /// Lookup uses the dictionary's default comparer, which is ordinal and case-sensitive:
        /// "NeatView.Common.OK" gives "OK", but "neatview.common.ok" misses and its fallback is the
        /// key itself.
        /// </summary>
        internal static readonly System.Collections.Generic.Dictionary<string, string> Values =
            new System.Collections.Generic.Dictionary<string, string>
            {
                ["NeatView.Common.OK"] = "OK",
                ["NeatView.Common.Cancel"] = "Cancel",
                ["NeatView.Common.Yes"] = "Yes",
                ["NeatView.Common.No"] = "No",
                ["NeatView.Wizard.Cancel"] = "CANCEL",
                ["NeatView.Wizard.Back"] = "BACK",
                ["NeatView.ErrorDialog.SendReport"] = "Send Report",
                ["NeatView.ErrorDialog.Error"] = "Error",
                ["NeatView.ErrorDialog.SomethingWentWrong"] = "Something went wrong",
                ["NeatView.ErrorDialog.ReportSent"] = "Error report was sent! Thank you",
                ["NeatView.Settings.Header"] = "Settings",
                ["NeatView.Skin.Light"] = "Light",
                ["NeatView.Skin.Dark"] = "Dark",
                ["NeatView.Skin.Nocturne"] = "Nocturne",
                ["NeatView.Skin.Ember"] = "Ember",
                ["NeatView.Skin.Obsidian"] = "Obsidian",
                ["NeatView.Skin.Mist"] = "Mist",
                ["NeatView.Skin.Parchment"] = "Parchment",
                ["NeatView.Skin.Daylight"] = "Daylight",
                ["NeatView.Skin.Pine"] = "Pine",
                ["NeatView.Skin.Sage"] = "Sage",
                ["NeatView.DatePicker.Title"] = "Select Date",
                ["NeatView.DatePicker.Today"] = "Today",
                ["NeatView.Prompt.Watermark"] = "Type here",
                ["NeatView.Prompt.ValidationEmpty"] = "Please enter a value",
                ["NeatView.Tabs.NewTab"] = "New tab",
                ["NeatView.Tabs.CloseTab"] = "Close tab",
                ["NeatView.Tabs.CloseOtherTabs"] = "Close other tabs",
                ["NeatView.Tabs.CloseAllTabs"] = "Close all tabs",
                ["NeatView.Menu.Home"] = "Home",
                ["NeatView.Menu.FindTab"] = "Find an open tab…",
                ["NeatView.Menu.OpenTabs"] = "Open tabs",
                ["NeatView.Menu.Current"] = "Current",
                ["NeatView.Menu.NoMatches"] = "No open tab matches",
                ["NeatView.Menu.RecentlyClosed"] = "Recently closed",
                ["NeatView.WeekDay.Sun"] = "Sun",
                ["NeatView.WeekDay.Mon"] = "Mon",
                ["NeatView.WeekDay.Tue"] = "Tue",
                ["NeatView.WeekDay.Wed"] = "Wed",
                ["NeatView.WeekDay.Thu"] = "Thu",
                ["NeatView.WeekDay.Fri"] = "Fri",
                ["NeatView.WeekDay.Sat"] = "Sat",
                ["NeatView.Duration.Hours"] = "Hrs",
                ["NeatView.Duration.Minutes"] = "Min",
                ["NeatView.HotkeyBox.Unconfirmed"] = "Unconfirmed"
            };
    }

    /// <summary>
    /// Markup extension for locale-aware strings. Resolves to a live binding on
    /// <see cref="NeatLoc.Current"/>.
    /// Usage: <c>Content="{res:NeatLoc NeatView.Common.OK}"</c>
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class NeatLocExtension : MarkupExtension
    {
        /// <summary>
        /// Allows the property form, such as Key=..., in XAML.
        /// </summary>
        public NeatLocExtension() { }

        public NeatLocExtension(string key)
        {
            Key = key;
        }

        /// <summary>
        /// Tells XAML serialization that Key maps to the constructor's key parameter.
        /// </summary>
        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // A null or empty key yields an empty string directly, with no binding.
            if (string.IsNullOrEmpty(Key))
                return string.Empty;

            // For "NeatView.Wizard.Back" this gives "BACK"; for an unknown key "X.Y" it gives
            // "X.Y".
            string fallback = NeatLocDefaults.Values.TryGetValue(Key, out var s) ? s : Key;

            // The path "[" + Key + "]" addresses the source's indexer, for example
            // "[NeatView.Common.OK]". Live updates depend on NeatLoc.Current raising change
            // notifications for that indexer.
            var binding = new Binding("[" + Key + "]")
            {
                Source = NeatLoc.Current,
                Mode = BindingMode.OneWay,
                FallbackValue = fallback,  // binding could not be resolved
                TargetNullValue = fallback // indexer returned null
            };
            // Binding.ProvideValue returns a BindingExpression when the target is a dependency
            // property, and the binding itself in other contexts such as templates.
            return binding.ProvideValue(serviceProvider);
        }
    }
}
