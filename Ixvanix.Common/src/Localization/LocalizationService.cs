/*
 * Serves localized texts from a per-language string table held in _table, which SetLanguage swaps.
 * Lookups try the current table, then the English table, then return the key itself. Changing
 * language also moves the UI culture and raises change events so bindings refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Ixvanix.Common.Localization
{
    /// <summary>
    /// Looks texts up in the current language's table, then in English, then falls back to the key.
    /// </summary>
    public class LocalizationService : ILocalizationService
    {
        public const string DefaultLanguage = "en";

        /// <summary>
        /// Keyed case-insensitively, so "EN" and "en" find the same table; every code listed in
        /// Languages needs an entry here, or SetLanguage throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Tables =
            new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
            {
                [DefaultLanguage] = EnglishStrings.Values
            };

        private static readonly IReadOnlyList<LanguageInfo> Languages = new[] { new LanguageInfo(DefaultLanguage, "English", "US") };

        private IReadOnlyDictionary<string, string> _table = EnglishStrings.Values;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Example: a key missing from both the current and the English table comes back as the key
        /// text, so the UI shows the key rather than an empty string.
        /// </summary>
        public string this[string key] =>
            _table.TryGetValue(key, out var text) || EnglishStrings.Values.TryGetValue(key, out text) ? text : key;

        public string Get(string key, params object[] args)
        {
            var text = this[key];
            // Without arguments the text is returned raw, so braces in it need no escaping; with
            // arguments it is a composite format string formatted in the current culture.
            return args == null || args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
        }

        public string CurrentLanguage { get; private set; } = DefaultLanguage;

        public IReadOnlyList<LanguageInfo> AvailableLanguages => Languages;

        /// <summary>
        /// A null or unknown code selects English. The UI culture follows the language.
        /// </summary>
        public void SetLanguage(string languageCode)
        {
            // A code that matches no listed language, null included, falls back to the first
            // entry, English.
            var code = (Languages.FirstOrDefault(l => string.Equals(l.Code, languageCode, StringComparison.OrdinalIgnoreCase)) ?? Languages[0]).Code;
            _table = Tables[code];
            CurrentLanguage = code;
            // Both the calling thread and threads created afterwards get the new UI culture.
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = new CultureInfo(code);
            // Indexer bindings are refreshed before CurrentLanguage listeners hear of the change.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguage)));
        }
    }
}
