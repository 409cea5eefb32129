/*
 * Static access point for localized strings. Current is one fixed proxy object, so bindings made
 * against it keep working when Set swaps the service behind it. The proxy forwards every call and
 * re-raises the inner service's change events. Passing null to Set falls back to the empty
 * service. DetectOsLanguage returns null unless CaptureOsCulture has run first.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ixvanix.Common.Localization
{
    public static class Loc
    {
        // OS display language, captured before anything changes CurrentUICulture.
        private static CultureInfo _osCulture;

        public static void CaptureOsCulture() => _osCulture = CultureInfo.CurrentUICulture;

        public static ILocalizationService Current { get; } = new LocalizationServiceProxy();

        /// <summary>
        /// The cast always succeeds because Current is initialized with the proxy and has no
        /// setter.
        /// </summary>
        public static void Set(ILocalizationService service)
        {
            ((LocalizationServiceProxy)Current).Inner = service;
        }

        public static string Get(string key) => Current[key];

        public static string Get(string key, params object[] args) => Current.Get(key, args);

        // Maps the OS language to an available language code: exact tag match first,
        // then the base language tag, then a single prefixed variant of it.
        // Returns null when the OS language is English or nothing matches.
        public static string DetectOsLanguage()
        {
            var os = _osCulture;
            if (os == null || string.IsNullOrEmpty(os.Name)) return null;
            if (os.TwoLetterISOLanguageName == "en") return null;

            var available = Current.AvailableLanguages;

            var exact = available.FirstOrDefault(l =>
                string.Equals(l.Code, os.Name, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact.Code;

            var osBase = os.TwoLetterISOLanguageName;
            var baseMatch = available.FirstOrDefault(l =>
                string.Equals(l.Code, osBase, StringComparison.OrdinalIgnoreCase));
            if (baseMatch != null) return baseMatch.Code;

            // For an OS culture of pt-AO, a list of [pt-PT] gives pt-PT, but [pt-PT, pt-BR] is
            // ambiguous and gives null.
            var prefixed = available.Where(l =>
                l.Code.StartsWith(osBase + "-", StringComparison.OrdinalIgnoreCase)).ToList();
            if (prefixed.Count == 1) return prefixed[0].Code;

            return null;
        }

        private sealed class LocalizationServiceProxy : ILocalizationService
        {
            private ILocalizationService _inner = new EmptyLocalizationService();

            public ILocalizationService Inner
            {
                get => _inner;
                set
                {
                    // Unhooking the old service first stops its later events from reaching the
                    // proxy's listeners.
                    if (_inner != null) _inner.PropertyChanged -= OnInnerPropertyChanged;
                    _inner = value ?? new EmptyLocalizationService();
                    _inner.PropertyChanged += OnInnerPropertyChanged;
                    // "Item[]" is the WPF name for the indexer, so every [key] binding re-reads
                    // its string; the two notices after it refresh the other properties.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguage)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AvailableLanguages)));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public string this[string key] => _inner[key];

            public string Get(string key, params object[] args) => _inner.Get(key, args);

            public string CurrentLanguage => _inner.CurrentLanguage;

            public System.Collections.Generic.IReadOnlyList<LanguageInfo> AvailableLanguages => _inner.AvailableLanguages;

            public void SetLanguage(string languageCode) => _inner.SetLanguage(languageCode);

            private void OnInnerPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // Re-raised with the proxy as sender, because the proxy is the object that
                // bindings listen to.
                PropertyChanged?.Invoke(this, e);
            }
        }
    }
}
