/*
 * Backs the hotkey settings dialog. The default hotkey definitions are grouped by category into
 * GroupViewModel rows of HotkeyItemViewModel items, and each item keeps a reference back to this
 * view model. The two global hotkeys live directly in SettingsCommon and are re-registered
 * whenever they change. RefreshOverrides pushes the override state to every row and raises
 * HasOverrides again; it runs after edits, reset, load and language changes. SettingService must
 * be assigned before Settings is first read.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Ixvanix.Common;
using Ixvanix.Common.Localization;
using Ixvanix.Models.Settings;
using NeatView.Controls;
using NeatView.Misc;
using NeatView.ViewModels;
using HotKeyItem = Views.HotkeyItemViewModel;

internal sealed class HotKeySettingsViewModel : DialogViewModel<Views.HotkeysSettingsView>
{
    private SettingsCommon _settingsCommon;
    private ISettingService _settingService;

    private readonly ObservableCollection<GroupViewModel> _groups;

    public HotKeySettingsViewModel()
    {
        // Groups are built once, and GroupBy keeps the categories in the order they first appear
        // in DefaultHotKeys.
        _groups = new ObservableCollection<GroupViewModel>(HotKeys.DefaultHotKeys
            .GroupBy(x => x.GetCategory())
            .Select(MakeGroup));
    }

    public ISettingService SettingService
    {
        get => _settingService;
        set => _settingService = value;
    }

    /// <summary>
    /// Settings is cached on first access; reading it before SettingService is set throws
    /// NullReferenceException.
    /// </summary>
    SettingsCommon Settings => _settingsCommon ??= SettingService.GetSettings<SettingsCommon>();

    public string GlobalOpenHotKey
    {
        get => Settings.GlobalOpenHotKey;
        set
        {
            Settings.GlobalOpenHotKey = value;
            RaisePropertyChanged(() => GlobalOpenHotKey);
            // The new value is registered under the fixed "OpenApp" id right away; this setter
            // does not save the settings.
            HotkeyManager.RegisterHotKey("OpenApp", value);
            RefreshOverrides();
        }
    }

    public string LockNotesHotKey
    {
        get => Settings.LockNotesHotKey;
        set
        {
            Settings.LockNotesHotKey = value;
            RaisePropertyChanged(() => LockNotesHotKey);
            HotkeyManager.RegisterHotKey("LockNotes", value);
            RefreshOverrides();
        }
    }

    public override object Icon => FlatIcon.Get("HotKeyIcon");

    public override string Title => Loc.Get("Settings.HotKeys.Title");

    public ObservableCollection<GroupViewModel> Groups => _groups;

    /// <summary>
    /// A new command is created on each read, and its can-execute check is HasOverrides.
    /// </summary>
    public ICommand ResetAllCommand => new DelegateCommand(ResetAll, CanResetAll);

    public bool HasOverrides => Groups.SelectMany(g => g.Items).Any(h => h.IsCustomEvent());

    /// <summary>
    /// Stored overrides are cleared first, then each row resets to its default, then the override
    /// state is refreshed.
    /// </summary>
    private void ResetAll()
    {
        HotkeyOverrides.ClearAllOverrides();
        foreach (var item in Groups.SelectMany(g => g.Items))
        {
            item.ResetToDefault();
        }
        RefreshOverrides();
    }

    protected override async Task OnLoaded()
    {
        // The subscription made here is removed in OnClosing, so language events stop reaching the
        // dialog once it closes.
        Loc.Current.PropertyChanged += Loc_PropertyChanged;
        RefreshOverrides();
        await base.OnLoaded();
    }

    protected override async Task OnClosing(CancelEventArgs e)
    {
        Loc.Current.PropertyChanged -= Loc_PropertyChanged;
        await base.OnClosing(e);
    }

    private void Loc_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only an "Item[]" change, the name WPF uses for an indexer change, triggers a rebuild of
        // group titles and items.
        if (e.PropertyName != "Item[]")
        {
            return;
        }

        foreach (var group in Groups)
        {
            group.RefreshTitleAndItems();
        }

        RefreshOverrides();
    }

    internal void RefreshOverrides()
    {
        foreach (var item in Groups.SelectMany(g => g.Items))
        {
            item.NotifyOverrideStateChanged();
        }
        RaisePropertyChanged(() => HasOverrides);
    }

    /// <summary>
    /// A null gesture is never in use. Otherwise it is checked only against the two global hotkeys,
    /// not against per-action gestures.
    /// </summary>
    internal bool IsHotKeyInUse(ParsedKeyGesture hotKey)
    {
        if (hotKey == null)
        {
            return false;
        }

        return (new[] { Settings.GlobalOpenHotKey, Settings.LockNotesHotKey }).Any(x => hotKey.IsShortcut(x));
    }

    private GroupViewModel MakeGroup(IGrouping<string, HotKeyDefinition> g)
    {
        return new GroupViewModel(g.Key, g.Select(MakeRow));
    }

    private HotKeyItem MakeRow(HotKeyDefinition item)
    {
        return new HotKeyItem(item, this);
    }

    private bool CanResetAll() => HasOverrides;
}
