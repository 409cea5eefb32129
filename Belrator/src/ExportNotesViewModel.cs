/*
 * Drives a dialog that writes the chosen notes to a file, optionally under a password. On load it
 * reads the encryption settings. When encryption is on, it asks for the vault password and closes
 * if none comes back. It then fills the selectable note list from the notes service. Export checks
 * the password boxes and refuses the vault password itself. It asks for a target path when none
 * was passed, then hands the selected ids to the notes service and closes.
 */
using Ixvanix.Common;
using Ixvanix.Common.Helpers;
using Ixvanix.Common.Localization;
using Ixvanix.Models.Models.Misc;
using Ixvanix.Models.Settings;
using Ixvanix.Requests.Requests;
using NeatView.Controls;
using NeatView.Misc;
using NeatView.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Views;

/// <summary>
/// Dialog for exporting selected notes to an optionally password-protected <c>.belrator</c> file.
/// </summary>
internal sealed class ExportNotesViewModel : DialogViewModel<ExportNotesDialog>
{
    private bool isBusy;
    private SettingsEncryption? settingsCache;
    private bool protect;

    public ExportNotesViewModel()
    {
    }

    public override string Title => Loc.Get("Dialogs.ExportNotes.Title");
    public override object Icon => FlatIcon.Get("ExportNotesIcon");

    public ISettingService SettingService { get; set; } = null!;
    public INotesRequestsService NotesRequestsService { get; set; } = null!;

    /// <summary>
    /// Settings are read from the service on the first call and reused afterwards, so later changes
    /// to the stored encryption settings are not seen by this dialog.
    /// </summary>
    private SettingsEncryption GetSettings() => settingsCache ??= SettingService.GetSettings<SettingsEncryption>();

    public ObservableCollection<UiMessage> Messages { get; } = [];
    public ObservableCollection<SelectableItem> Notes { get; } = [];

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            isBusy = value;
            RaisePropertyChanged(() => IsBusy);
        }
    }

    public bool Protect
    {
        get => protect;
        set
        {
            protect = value;
            RaisePropertyChanged(() => Protect);
        }
    }

    protected override ICommand EscCommand => CancelCommand;
    /// <summary>
    /// Counts as focused only when no sub-dialog overlay is visible and keyboard focus lies inside
    /// this dialog.
    /// </summary>
    protected override bool IsFocused() => !Dialog.SubDialog.IsBackgroundBorderVisible && Dialog.IsKeyboardFocusWithin;

    public ICommand CancelCommand => new DelegateCommand(() => CloseDialog(false));
    /// <summary>
    /// Each access builds a new command; both export commands can run only while at least one note
    /// is selected, and this is re-evaluated whenever an item changes (see the handler attached per
    /// note on load).
    /// </summary>
    public ICommand ExportCommand => new DelegateCommand(() => Export(null), () => Notes.Any(n => n.IsSelected));
    public ICommand ExportToPathCommand => new DelegateCommand<string>(path => Export(path), path => Notes.Any(n => n.IsSelected));
    public ICommand SelectAllCommand => new DelegateCommand(() => SetAllSelected(true));
    public ICommand SelectNoneCommand => new DelegateCommand(() => SetAllSelected(false));

    protected override async Task OnLoaded()
    {
        await base.OnLoaded();

        Protect = GetSettings().IsEnabled;
        if (GetSettings().IsEnabled)
        {
            var passwordDialog = new PasswordPromptViewModel().BuildUp(false);
            await Dialog.SubDialog.ShowDialog(passwordDialog.AsTitleDialog(true), false, null, true, false, default);
            // A null password from the prompt closes this dialog without exporting; otherwise
            // focus is moved back to the dialog on the UI thread once the sub-dialog is done.
            if (passwordDialog.Password == null)
            {
                CloseDialog(false);
                return;
            }

            GuiUtils.Invoke(() =>
            {
                Dialog.Focusable = true;
                Dialog.Focus();
            }, true);
        }

        try
        {
            foreach (var note in await NotesRequestsService.GetAll())
            {
                var item = new SelectableItem(note.Id, note.Name, note.Category);
                // Any property change on an item, such as ticking it, asks WPF to requery commands
                // so the export buttons enable or disable at once.
                item.PropertyChanged += (_, _) => CommandManager.InvalidateRequerySuggested();
                Notes.Add(item);
            }
        }
        catch (Exception ex)
        {
            // A load failure shows the error instead of closing; items added before the exception
            // stay in the list.
            Messages.Add(UiMessage.AsError(Loc.Get("Dialogs.ExportNotes.Error.LoadFailed", [ex.Message])));
        }
    }

    private void SetAllSelected(bool value)
    {
        foreach (var note in Notes)
            note.IsSelected = value;
    }

    /// <summary>Exports the selected notes; <paramref name="path"/> is null when user picks the target in a save dialog.</summary>
    private async Task Export(string? path)
    {
        Messages.Clear();

        // With protection off the password is null and all checks below are skipped; with it on,
        // an empty first box is refused and both boxes must match.
        var password = Protect ? Dialog.PasswordFirst.Password : null;

        if (password != null)
        {
            if (string.IsNullOrEmpty(password))
            {
                Messages.Add(UiMessage.AsError(Loc.Get("Dialogs.SetEncryption.Error.PasswordEmpty")));
                return;
            }

            if (password != Dialog.PasswordSecond.Password)
            {
                Messages.Add(UiMessage.AsError(Loc.Get("Dialogs.SetEncryption.Error.PasswordMismatch")));
                return;
            }

            if (GetSettings().IsEnabled)
            {
                var salt = GetSettings().Salt!;
                var verifier = GetSettings().PasswordVerifier!;
                // When encryption is enabled, an export password that verifies against the stored
                // vault salt and verifier is refused, so the export cannot reuse the vault
                // password; hashing runs on a worker thread.
                if (await Task.Run(() => PasswordHashingUtility.VerifyPassword(password, salt, verifier)))
                {
                    Messages.Add(UiMessage.AsError(Loc.Get("Dialogs.ExportNote.Error.VaultPassword")));
                    return;
                }
            }
        }

        // Only when no path was supplied does the user pick one, and only then is Explorer opened
        // on the new file afterwards; cancelling the save dialog returns before anything is marked
        // busy.
        var revealAfterExport = path == null;
        if (revealAfterExport)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = Loc.Get("Dialogs.ExportNotes.FileDialog.Title"),
                Filter = Loc.Get("Dialogs.Notes.FileDialog.BelratorFilter"),
                FileName = $"notes-{DateTime.Now:yyyy-MM-dd-HHmmss}.belrator"
            };

            if (dialog.ShowDialog() != true) return;
            path = dialog.FileName;
        }

        IsBusy = true;

        try
        {
            var selectedIds = Notes.Where(n => n.IsSelected).Select(n => n.Id).ToList();
            // When every note is selected the id list is replaced by null, e.g. 5 of 5 selected
            // sends null while 3 of 5 sends those 3 ids.
            IList<string>? noteIds = selectedIds.Count == Notes.Count ? null : selectedIds;
            await NotesRequestsService.Export(path!, password, noteIds);
            // Password boxes are cleared only after a successful export; on failure they keep
            // their text so the user can retry.
            Dialog.PasswordFirst.Clear();
            Dialog.PasswordSecond.Clear();
            if (revealAfterExport)
                Process.Start("explorer.exe", $"/select,\"{path}\"");

            CloseDialog(true);
        }
        catch (Exception ex)
        {
            Messages.Add(UiMessage.AsError(Loc.Get("Dialogs.ExportNotes.Error.ExportFailed", [ex.Message])));
        }
        finally
        {
            IsBusy = false;
        }
    }
}
