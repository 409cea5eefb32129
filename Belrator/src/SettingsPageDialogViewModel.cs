/*
 * Settings tab that holds six settings dialog view models as sub-tabs. It can be reopened after
 * closing and can jump to a given settings page. DescribeForReopen builds a ClosedTab whose action
 * opens a fresh instance through TabsControlManager. SelectTabOfType looks first for a top-level
 * tab of the exact type, then inside parent settings groups.
 */
using Ixvanix.Common.Localization;
using Ixvanix.Common.Helpers;
using System.Collections.ObjectModel;
using NeatView.ViewModels;
using NeatView.Controls.TabsControl;
using NeatView.Controls;
using System;
using System.Linq;

internal sealed class SettingsPageDialogViewModel : NeatView.ViewModels.SettingsPageViewModel, IReopenableTab
{
    public SettingsPageDialogViewModel()
    {
        Items = new ObservableCollection<DialogViewModel>
        {
            new CommonSettingsViewModel().BuildUp(false),
            new NotesSettingsViewModel().BuildUp(false),
            new EditorSettingsDialogViewModel().BuildUp(false),
            new HotKeySettingsViewModel().BuildUp(false),
            new EncryptionSettingsViewModel().BuildUp(false),
            new McpSettingsViewModel().BuildUp(false),
        };
        RefreshMarginsMap(Items, 0);
    }

    public ClosedTab DescribeForReopen() =>
        new ClosedTab(Title, () => FlatIcon.Get("SettingsIcon"),
            () => TabsControlManager.Instance.Open(new SettingsPageDialogViewModel().BuildUp(false), null, true), "settings");

    public override object Icon => FlatIcon.Get("SettingsIcon");

    public override string Title => Loc.Get("Settings.Title");

    public void SelectTabOfType(Type viewModelType)
    {
        // Does nothing until the dialog's tab control exists.
        if (Dialog.TabControl is null)
            return;
        var items = Dialog.TabControl.Items.OfType<DialogViewModel>();
        // Matches the exact runtime type, so a subclass of viewModelType is not found.
        var child = items.FirstOrDefault(it => it.GetType() == viewModelType);
        if (child is null)
        {
            foreach (var parent in items.OfType<ParentSettingsDialogViewModel>())
            {
                child = parent.Items.FirstOrDefault(it => it.GetType() == viewModelType);
                if (child is not null)
                {
                    // A nested page is not a top-level tab, so the parent group that contains it
                    // is selected instead.
                    child = parent;
                    break;
                }
            }
        }
        // With no match, the current selection is left unchanged.
        if (child is not null)
            Dialog.TabControl.SelectedIndex = Dialog.TabControl.Items.IndexOf(child);
    }
}
