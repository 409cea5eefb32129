/*
 * Dialog view model for note settings. It exposes the sort order from the lazily loaded notes
 * settings, along with three commands. Import and export each build a view model through the
 * container and show it as a title dialog on this dialog's overlay. Remove-all asks for
 * confirmation, then asks for the password only when encryption is enabled, and finally deletes
 * every note one request at a time.
 */
using Ixvanix.Common;
using Ixvanix.Common.Helpers;
using Ixvanix.Common.Localization;
using Ixvanix.Models.Settings;
using Ixvanix.Requests.Requests;
using NeatView.Controls;
using NeatView.Misc;
using NeatView.ViewModels;
using System.Windows;
using System.Windows.Input;

internal sealed class NotesSettingsViewModel : DialogViewModel<Views.NotesSettingsView>
{
    private SettingsNotes _settings;
    private SettingsEncryption _settingsEncryption;

    public NotesSettingsViewModel()
    {
    }

    public override object Icon => FlatIcon.Get("NotesIcon");
    public override string Title => Loc.Get("Settings.Notes.Title");

    public ISettingService SettingService { get; set; }
    public INotesRequestsService NotesRequestsService { get; set; }

    /// <summary>
    /// Both settings objects are fetched once from the setting service and cached in their fields.
    /// </summary>
    public SettingsNotes Settings => _settings ??= this.SettingService.GetSettings<SettingsNotes>();
    private SettingsEncryption GetEncryptionSettings() => _settingsEncryption ??= this.SettingService.GetSettings<SettingsEncryption>();

    public NotesSortBy SortNotesBy
    {
        get => this.Settings.SortNotesBy;
        // Writes straight into the settings object and notifies the view; nothing in this class
        // saves the settings.
        set
        {
            this.Settings.SortNotesBy = value;
            this.RaisePropertyChanged(nameof(this.SortNotesBy));
        }
    }

    public ICommand ImportNotesCommand => new DelegateCommand(this.ImportNotes);
    public ICommand ExportNotesCommand => new DelegateCommand(this.ExportNotes);
    public ICommand RemoveAllNotesCommand => new DelegateCommand(this.RemoveAllNotes);

    private async void ImportNotes()
    {
        var vm = Ixvanix.Common.Helpers.ContainerExtensions.BuildUp(new ImportNotesViewModel(null), false);
        await this.Dialog.DialogOverlay.ShowDialog(vm.AsTitleDialog(true), false, null, true, false, default(Thickness));
    }

    private async void ExportNotes()
    {
        var vm = Ixvanix.Common.Helpers.ContainerExtensions.BuildUp(new ExportNotesViewModel(), false);
        await this.Dialog.DialogOverlay.ShowDialog(vm.AsTitleDialog(true), false, null, true, false, default(Thickness));
    }

    private async void RemoveAllNotes()
    {
        var dialog = new TextMessageDialogViewModel(Loc.Get("Settings.Notes.RemoveAll.Confirm"), MessageBoxButton.YesNo, MessageBoxImage.Question);
        await this.Dialog.DialogOverlay.ShowDialog(dialog, false, null, true, false, default(Thickness));

        // Any result other than Yes ends here without deleting anything.
        if (dialog.Result != MessageBoxResult.Yes)
        {
            return;
        }

        var encryptionSettings = this.GetEncryptionSettings();
        if (encryptionSettings.IsEnabled)
        {
            var vm = Ixvanix.Common.Helpers.ContainerExtensions.BuildUp(new PasswordPromptViewModel(), false);
            await this.Dialog.DialogOverlay.ShowDialog(vm.AsTitleDialog(true), false, null, true, false, default(Thickness));

            // A null password means the prompt was dismissed, so deletion is abandoned.
            if (vm.Password == null)
            {
                return;
            }
        }

        // Each note is deleted by its own awaited request; if one delete throws, the loop stops
        // and the remaining notes stay.
        var notes = await this.NotesRequestsService.GetAll();
        foreach (var note in notes)
        {
            await this.NotesRequestsService.Delete(note.Id);
        }
    }
}
