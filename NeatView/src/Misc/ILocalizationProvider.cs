using System.ComponentModel;

namespace NeatView.Misc
{
    /// <summary>
    /// Source of localized texts; raises PropertyChanged("Item[]") when the language changes.
    /// </summary>
    public interface ILocalizationProvider : INotifyPropertyChanged
    {
        string this[string key] { get; }
    }

    public interface INeatLocListener
    {
        void OnLanguageChanged();
    }
}
