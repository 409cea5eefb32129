/*
 * Drives a vault unlock dialog that cannot be closed until unlocking succeeds. Unlock checks that
 * a password was typed and verifies it against the stored salt and verifier. It then asks the
 * encryption service to unlock with it. Any refusal or exception shows an error and keeps the
 * dialog open.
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
using Views;

internal sealed class UnlockNotesViewModel : DialogViewModel<UnlockNotesDialog>
{
    private SettingsEncryption? settingsCache;
    public UnlockNotesViewModel()
    {
        // Stays set until a successful unlock clears it just before closing.
        PreventClose = true;
    }

    public override string Title => Loc.Get("Dialogs.UnlockNotes.Title");
    public ISettingService SettingService { get; set; } = null!;
    public INoteEncryptionRequestsService NoteEncryptionRequestsService { get; set; } = null!;

    /// <summary>
    /// Settings are loaded on first use and cached for later attempts.
    /// </summary>
    private SettingsEncryption GetSettings() => settingsCache ??= SettingService.GetSettings<SettingsEncryption>();

    public ObservableCollection<UiMessage> Messages { get; } = [];

    public ICommand UnlockCommand => new DelegateCommand(Unlock);

    protected override Task OnLoaded()
    {
        Dialog.passwordBox.Focus();
        return base.OnLoaded();
    }

    /// <summary>
    /// Runs as async void from the command, so exceptions in the unlock steps are caught inside and
    /// shown as a message rather than escaping.
    /// </summary>
    private async void Unlock()
    {
        Messages.Clear();

        if (Dialog.passwordBox.Password.Length <= 0)
        {
            Messages.Add(UiMessage.AsError(Loc.Get("Dialogs.UnlockNotes.Error.EnterPassword")));
            return;
        }

        IsBusy = true;

        try
        {
            var salt = GetSettings().Salt!;
            var verifier = GetSettings().PasswordVerifier!;
            var masterPassword = Dialog.passwordBox.Password;

            // Hashing runs on a worker thread so the UI stays responsive; a mismatch here shows
            // the same error as a refusal by the service below.
            if (!await Task.Run(() => PasswordHashingUtility.VerifyPassword(masterPassword, salt, verifier)))
            {
                Messages.Add(UiMessage.AsError(Loc.Get("Dialogs.UnlockNotes.Error.IncorrectPassword")));
                return;
            }

            // The vault stays locked when Unlock refuses the password, so the dialog stays open.
            if (!await Task.Run(() => NoteEncryptionRequestsService.Unlock(masterPassword)))
            {
                Messages.Add(UiMessage.AsError(Loc.Get("Dialogs.UnlockNotes.Error.IncorrectPassword")));
                return;
            }

            PreventClose = false;
            CloseDialog(true);
        }
        catch (Exception ex)
        {
            Messages.Add(UiMessage.AsError(ex.Message));
        }
        finally
        {
            IsBusy = false;
        }
    }
}
