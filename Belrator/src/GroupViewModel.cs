using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using Ixvanix.Common.Localization;
using Views;

/// <summary>
/// One category of the hotkeys page with its rows.
/// </summary>
internal sealed class GroupViewModel : ViewModelBase
{
    private readonly string _title;

    public GroupViewModel(string title, IEnumerable<HotkeyItemViewModel> items)
    {
        _title = title;
        Items = new ObservableCollection<HotkeyItemViewModel>(items);
    }

    public string Title => Loc.Get(_title);

    public ObservableCollection<HotkeyItemViewModel> Items { get; }

    /// <summary>Re-reads the texts after a language change.</summary>
    public void RefreshTitleAndItems()
    {
        RaisePropertyChanged(() => Title);
        foreach (var item in Items)
        {
            item.RefreshTitle();
        }
    }
}
