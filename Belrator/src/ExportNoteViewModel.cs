/*
 * Dialog view model that checks the two password boxes and then exports one note with its metadata
 * to a password-protected file. OnLoaded focuses the first box and subscribes to its changes so
 * the strength key and label follow the typed password. Export clears old messages and rejects an
 * empty or mismatched password. When vault encryption is enabled it also rejects the vault's own
 * password. It then fetches the content through the callback, asks for a path if none was given,
 * writes the file through NotesRequestsService, clears both boxes and closes the dialog. Failures
 * are logged and shown in Messages, and IsBusy is set for the duration of the async work.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Ixvanix.Common;
using Ixvanix.Common.Helpers;
using Ixvanix.Common.Localization;
using Ixvanix.Models.Models;
using Ixvanix.Models.Models.Misc;
using Ixvanix.Models.Settings;
using Ixvanix.Requests.Requests;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NeatView.Controls;
using NeatView.Misc;
using NeatView.ViewModels;
using Views;

/// <summary>
/// Export dialog for a decrypted note. Exports it in the vault's native
/// <c>.belrator</c> format, protected by a password, with the note's metadata
/// (name, category, created, updated, starred).
/// </summary>
internal sealed class ExportNoteViewModel : DialogViewModel<ExportSingleNoteDialog>
{
    private readonly NoteItem _note;
    /// <summary>
    /// Supplies the note text only when an export runs; a null result stops the export with a
    /// NoContent error and leaves the dialog open.
    /// </summary>
    private readonly Func<Task<string>> _getContent;
    private readonly ObservableCollection<UiMessage> _messages = new ObservableCollection<UiMessage>();
    private bool _isBusy;
    /// <summary>
    /// Null while the first password box is empty, which makes StrengthKey and StrengthLabel both
    /// empty strings.
    /// </summary>
    private SignalStrength? _strength;
    /// <summary>
    /// Read from SettingService once and then reused for the rest of the dialog's life.
    /// </summary>
    private SettingsEncryption _settingsEncryption;

    public ExportNoteViewModel(NoteItem note, Func<Task<string>> getContent)
    {
        _note = note;
        _getContent = getContent;
    }

    public override string Title => Loc.Get("Dialogs.ExportNote.Title");

    public override object Icon => FlatIcon.Get("ExportNotesIcon");

    protected override ICommand EscCommand => CancelCommand;

    protected override Task OnLoaded()
    {
        // Only the first box updates the strength; the second box is read only when Export
        // compares the two.
        Dialog.FirstPasswordBox.Focus();
        Dialog.FirstPasswordBox.PasswordChanged += OnPasswordChanged;

        return base.OnLoaded();
    }

    /// <summary>
    /// Property-injected, and Export uses it without a null check, so it must be set before an
    /// export runs.
    /// </summary>
    public INotesRequestsService NotesRequestsService { get; set; }

    public ISettingService SettingService { get; set; }

    public ILogger<ExportNoteViewModel> Logger { get; set; }

    private SettingsEncryption GetSettingsEncryption() => _settingsEncryption ?? (_settingsEncryption = (SettingService.GetSettings<SettingsEncryption>()));

    public ObservableCollection<UiMessage> Messages => _messages;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            _isBusy = value;
            RaisePropertyChanged(() => IsBusy);
        }
    }

    public string StrengthKey => _strength?.ToString() ?? string.Empty;

    public string StrengthLabel => _strength.HasValue ? PasswordStrengthCalculator.GetLabel(_strength.Value) : string.Empty;

    public ICommand CancelCommand => new DelegateCommand(OnCancel);

    public ICommand ExportCommand => new DelegateCommand(OnExport);

    /// <summary>
    /// Exports straight to the given path, without asking for one.
    /// </summary>
    public ICommand ExportToPathCommand => new DelegateCommand<string>(OnExportToPath);

    /// <summary>
    /// Returns null when the user cancels. The suggested file name is the sanitized note name plus
    /// .belrator.
    /// </summary>
    internal static string PromptExportPath(string noteName)
    {
        var dialog = new SaveFileDialog
        {
            Title = Loc.Get("Dialogs.ExportNote.FileDialog.Title"),
            Filter = Loc.Get("Dialogs.Notes.FileDialog.BelratorFilter"),
            DefaultExt = ".belrator",
            FileName = SanitizeFileName(noteName) + ".belrator"
        };

        if (!dialog.ShowDialog().GetValueOrDefault())
            return null;

        return dialog.FileName;
    }

    /// <summary>
    /// The note as a portable export item, written to <paramref name="exportPath"/>
    /// under <paramref name="password"/>.
    /// </summary>
    internal static Task ExportNoteAsync(INotesRequestsService notesRequestsService, NoteItem note, string content, string exportPath, string password)
    {
        // Copies the note's name, category, timestamps and starred flag, and takes the text from
        // the separately supplied content.
        var item = new NoteExportItem
        {
            Name = note.Name,
            Category = note.Category,
            Created = note.Created,
            Updated = note.Updated,
            Starred = note.IsStarred,
            Content = content
        };

        return notesRequestsService.ExportItems(exportPath, password, new[] { item });
    }

    private static string SanitizeFileName(string name)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        // Each character that is invalid in a file name becomes '_', and the result is trimmed.
        // For example "a/b " gives "a_b". A null name is treated as empty.
        var sanitized = new string((name ?? string.Empty).Select(c => invalidChars.Contains(c) ? '_' : c).ToArray()).Trim();

        // Falls back to "note" when nothing is left, so a blank name is suggested as
        // "note.belrator".
        return !string.IsNullOrEmpty(sanitized) ? sanitized : "note";
    }

    private void OnCancel() => CloseDialog(false);

    /// <summary>
    /// A null path makes Export prompt for one and then reveal the written file in Explorer.
    /// </summary>
    private void OnExport() => Export(null);

    private void OnExportToPath(string exportPath) => Export(exportPath);

    private async Task Export(string exportPath)
    {
        Messages.Clear();

        var password = Dialog.FirstPasswordBox.Password;

        // Both checks run before IsBusy is set, so validation errors never toggle the busy state.
        if (string.IsNullOrEmpty(password))
        {
            Messages.Add(UiMessage.AsError(Loc.Get("Dialogs.SetEncryption.Error.PasswordEmpty")));
            return;
        }

        if (password != Dialog.SecondPasswordBox.Password)
        {
            Messages.Add(UiMessage.AsError(Loc.Get("Dialogs.SetEncryption.Error.PasswordMismatch")));
            return;
        }

        IsBusy = true;
        try
        {
            var settings = GetSettingsEncryption();
            // The vault password is refused as the export password. It is checked on a worker
            // thread so the hashing does not block the UI.
            if (settings.IsEnabled)
            {
                var salt = settings.Salt;
                var passwordVerifier = settings.PasswordVerifier;
                var isVaultPassword = await Task.Run(() =>
                    PasswordHashingUtility.VerifyPassword(password, salt, passwordVerifier));

                if (isVaultPassword)
                {
                    Messages.Add(UiMessage.AsError(Loc.Get("Dialogs.ExportNote.Error.VaultPassword")));
                    // Returning inside the try still runs the finally block, so IsBusy is reset.
                    return;
                }
            }

            var content = await _getContent();
            if (content == null)
            {
                Messages.Add(UiMessage.AsError(Loc.Get("Dialogs.ExportNote.Error.NoContent")));
                return;
            }

            // True only for the prompting path; ExportToPathCommand callers get no file dialog and
            // no Explorer window.
            var openWhenDone = exportPath == null;
            if (openWhenDone)
            {
                exportPath = PromptExportPath(_note.Name);
                // Cancelling the save dialog returns silently and keeps the dialog open with the
                // passwords still entered.
                if (exportPath == null)
                    return;
            }

            await ExportNoteAsync(NotesRequestsService, _note, content, exportPath, password);

            // The boxes are cleared before closing so the password does not stay in the controls.
            Dialog.FirstPasswordBox.Clear();
            Dialog.SecondPasswordBox.Clear();
            CloseDialog(true);

            // Quotes the path so Explorer's /select works for paths containing spaces or commas.
            if (openWhenDone)
                Process.Start("explorer.exe", $"/select,\"{exportPath}\"");
        }
        catch (Exception e)
        {
            // The dialog stays open after a failure, so the user can retry with the same
            // passwords.
            Logger.LogError(e, "Export note as .belrator");
            Messages.Add(UiMessage.AsError(Loc.Get("Dialogs.ExportNotes.Error.ExportFailed", e.Message)));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        var password = Dialog.FirstPasswordBox.Password;
        // Recomputed on every keystroke; clearing the box sets the strength back to null.
        _strength = !string.IsNullOrEmpty(password) ? PasswordStrengthCalculator.Calculate(password) : (SignalStrength?)null;
        RaisePropertyChanged(() => StrengthKey);
        RaisePropertyChanged(() => StrengthLabel);
    }
}
