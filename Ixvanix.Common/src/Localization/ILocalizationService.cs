using System.Collections.Generic;
using System.ComponentModel;

namespace Ixvanix.Common.Localization
{
    /// <summary>
    /// Raises "Item[]" when the language changes, so bindings on the indexer re-read their text.
    /// </summary>
    public interface ILocalizationService : INotifyPropertyChanged
    {
        string this[string key] { get; }
        string Get(string key, params object[] args);
        string CurrentLanguage { get; }
        IReadOnlyList<LanguageInfo> AvailableLanguages { get; }
        void SetLanguage(string languageCode);
    }
}
