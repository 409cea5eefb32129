/*
 * Groups child dialog view models under one expandable settings page whose title comes from a
 * localization key. The parameterless constructor starts with an empty collection.
 */
using System.Collections.ObjectModel;
using NeatView.Misc;
using NeatView.Views;

namespace NeatView.ViewModels
{
  public class ParentSettingsDialogViewModel : DialogViewModel<ParentSettingsPageDialog>
  {
    private bool _isExpanded;
    private string _titleLocKey;

    public ParentSettingsDialogViewModel()
    {
      Items = new ObservableCollection<DialogViewModel>();
    }

    public ParentSettingsDialogViewModel(string titleLocKey, ObservableCollection<DialogViewModel> items)
    {
      _titleLocKey = titleLocKey;
      // The caller's collection is kept by reference, so later changes to it show here.
      Items = items;
    }

    public bool IsExpanded
    {
      get => _isExpanded;
      set
      {
        if (value == _isExpanded) return;
        _isExpanded = value;
        RaisePropertyChanged();
      }
    }

    /// <summary>
    /// A null key is looked up as an empty string.
    /// </summary>
    public override string Title => NeatLoc.Get(_titleLocKey ?? string.Empty);

    public ObservableCollection<DialogViewModel> Items { get; }
  }
}
