// ─── LocalizationProvider ── NeatView localization bridge ──
internal sealed class LocalizationProvider : NeatView.Misc.ILocalizationProvider, System.ComponentModel.INotifyPropertyChanged {
    private readonly Ixvanix.Common.Localization.ILocalizationService localizationService;

    public LocalizationProvider(Ixvanix.Common.Localization.ILocalizationService localizationService) {
        this.localizationService = localizationService;
        // Each change the localization service raises is raised again from this provider, so
        // anything bound through the provider refreshes when the service changes.
        localizationService.PropertyChanged += OnLocalizationChanged;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Lookups go straight to the service; the provider keeps nothing of its own.
    /// </summary>
    public string this[string key] => localizationService[key];

    private void OnLocalizationChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) {
        // The service's event arguments pass on unchanged; only the sender becomes this provider.
        PropertyChanged?.Invoke(this, args);
    }
}
