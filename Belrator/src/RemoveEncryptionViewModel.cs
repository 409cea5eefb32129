/*
 * Runs the remove-encryption dialog. Remove reads the typed password, rejects an empty one, then
 * checks it off the UI thread against the salt and verifier in the encryption settings. Only after
 * that check does it ask the note encryption service to drop encryption. Every failure, including
 * an exception from the service, becomes an error in Messages. On success the password box is
 * cleared and the dialog closes with true. Both service properties are assigned from outside and
 * are used without null checks, so they must be set before Remove runs.
 */
using Ixvanix.Common;
using Ixvanix.Common.Localization;
using Ixvanix.Models.Settings;
using Ixvanix.Requests.Requests;
using NeatView.Controls;
using NeatView.Misc;
using NeatView.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;

/// <summary>
/// Turns encryption off after the current password matches the stored verifier; the notes are
/// stored decrypted afterwards.
/// </summary>
internal sealed class RemoveEncryptionViewModel : DialogViewModel<Views.RemoveEncryptionDialog>
{
    private readonly ObservableCollection<UiMessage> _messages = new ObservableCollection<UiMessage>();

    public override string Title => "Remove encryption";
    public override object Icon => FlatIcon.Get("SecurityIcon");

    public ISettingService SettingService { get; set; }
    public INoteEncryptionRequestsService NoteEncryptionRequestsService { get; set; }

    public ObservableCollection<UiMessage> Messages => _messages;

    protected override ICommand EscCommand => CancelCommand;

    protected override bool IsFocused() => Dialog.IsKeyboardFocusWithin;

    /// <summary>
    /// Cancel and Esc close with false, so the caller can tell nothing changed.
    /// </summary>
    public ICommand CancelCommand => new DelegateCommand(() => CloseDialog(false));
    public ICommand RemoveCommand => new DelegateCommand(Remove);

    protected override Task OnLoaded()
    {
        Dialog.PasswordBox.Focus();
        return base.OnLoaded();
    }

    private async void Remove()
    {
        // Cleared first, so only the outcome of this attempt is listed.
        Messages.Clear();
        var password = Dialog.PasswordBox.Password;

        if (string.IsNullOrEmpty(password))
        {
            Messages.Add(UiMessage.AsError(Loc.Get("Dialogs.ChangePassword.Error.CurrentPasswordEmpty")));
            return;
        }

        // Stays true across the verification and the service call; the finally resets it on every
        // path, including the early return on a wrong password.
        IsBusy = true;
        try
        {
            var settings = SettingService.GetSettings<SettingsEncryption>();
            var salt = settings.Salt;
            var verifier = settings.PasswordVerifier;
            // Checked here because the service only fails on a wrong password while an encrypted
            // note exists.
            if (!await Task.Run(() => PasswordHashingUtility.VerifyPassword(password, salt, verifier)))
            {
                Messages.Add(UiMessage.AsError(Loc.Get("Dialogs.ChangePassword.Error.IncorrectPassword")));
                return;
            }

            await NoteEncryptionRequestsService.RemoveEncryption(password);

            // Emptied before closing so the typed password doesn't stay in the control.
            Dialog.PasswordBox.Clear();
            await CloseDialog(true);
        }
        catch (Exception ex)
        {
            Messages.Add(UiMessage.AsError($"Could not remove encryption: {ex.Message}"));
        }
        finally
        {
            IsBusy = false;
        }
    }
}
