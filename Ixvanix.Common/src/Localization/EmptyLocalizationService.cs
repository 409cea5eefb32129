/*
 * Fallback localization service with no resources: every key renders as [key], format arguments
 * are ignored, the language is fixed to en, and no languages are offered.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Ixvanix.Common.Localization
{
    internal sealed class EmptyLocalizationService : ILocalizationService, INotifyPropertyChanged
    {
        private static readonly IReadOnlyList<LanguageInfo> Empty = System.Array.Empty<LanguageInfo>();

        public event PropertyChangedEventHandler PropertyChanged;

        // Returns [key] as a placeholder so bindings resolve before any service is loaded.
        public string this[string key] => $"[{key}]";
        public string Get(string key, params object[] args) => this[key];
        public string CurrentLanguage => "en";
        public IReadOnlyList<LanguageInfo> AvailableLanguages => Empty;
        /// <summary>
        /// Only reads the event field, so it changes no state and raises no PropertyChanged event.
        /// </summary>
        public void SetLanguage(string languageCode) { _ = PropertyChanged; }
    }
}
