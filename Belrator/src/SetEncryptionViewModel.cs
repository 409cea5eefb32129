/*
 * Runs the set-encryption dialog. On load it shows the no-recovery warning, focuses the password
 * box and starts rating the password on each change to it. Save rejects an empty password or a
 * repeat that differs. It then builds a salt and verifier on a worker thread and passes the
 * password, salt and verifier to the note encryption service. Errors are inserted at the top of
 * Messages, above the warning. On success both boxes are cleared and the dialog closes with true.
 */
using Ixvanix.Common.Localization;
using Ixvanix.Requests.Requests;
using NeatView.Controls;
using NeatView.Misc;
using NeatView.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

/// <summary>
/// Asks for the vault password twice and turns encryption on with a fresh salt and the verifier of
/// the password under it.
/// </summary>
internal sealed class SetEncryptionViewModel : DialogViewModel<Views.SetEncryptionDialog>
{
    private readonly ObservableCollection<UiMessage> _messages = new ObservableCollection<UiMessage>();
    /// <summary>
    /// Null while the password box is empty, which makes both strength properties return an empty
    /// string.
    /// </summary>
    private SignalStrength? _strength;

    public override string Title => "Protect your notes";
    public override object Icon => FlatIcon.Get("SecurityIcon");

    public INoteEncryptionRequestsService NoteEncryptionRequestsService { get; set; }

    public ObservableCollection<UiMessage> Messages => _messages;

    /// <summary>
    /// The enum name, such as "Good", or empty when there is no rating.
    /// </summary>
    public string StrengthKey => _strength.HasValue ? _strength.Value.ToString() : string.Empty;

    public string StrengthLabel => _strength.HasValue ? PasswordStrengthCalculator.GetLabel(_strength.Value) : string.Empty;

    protected override ICommand EscCommand => CancelCommand;

    protected override bool IsFocused() => Dialog.IsKeyboardFocusWithin;

    public ICommand CancelCommand => new DelegateCommand(() => CloseDialog(false));
    public ICommand SaveCommand => new DelegateCommand(Save);

    protected override Task OnLoaded()
    {
        // The warning is the first message and stays for the life of the dialog; errors go in at
        // index 0 above it.
        Messages.Add(UiMessage.AsWarning(Loc.Get("Dialogs.ChangePassword.Warning.NoRecovery")));
        Dialog.PasswordBox.PasswordChanged += OnPasswordChanged;
        Dialog.PasswordBox.Focus();
        return base.OnLoaded();
    }

    private async void Save()
    {
        var password = Dialog.PasswordBox.Password;

        // The warning sits last, so a count over one means an earlier error is at index 0.
        // Removing it keeps at most one error shown: [error, warning] becomes [warning] before the
        // checks run.
        if (Messages.Count > 1)
            Messages.RemoveAt(0);

        if (string.IsNullOrEmpty(password))
        {
            Messages.Insert(0, UiMessage.AsError(Loc.Get("Dialogs.SetEncryption.Error.PasswordEmpty")));
            return;
        }

        if (password != Dialog.PasswordRepeatBox.Password)
        {
            Messages.Insert(0, UiMessage.AsError(Loc.Get("Dialogs.SetEncryption.Error.PasswordMismatch")));
            return;
        }

        // Reset in the finally on success, on an exception, and on the failure path alike.
        IsBusy = true;
        try
        {
            // The salt and the PBKDF2 run of 100000 iterations happen off the UI thread so the
            // dialog stays responsive.
            var (salt, verifier) = await Task.Run(() =>
            {
                var newSalt = PasswordHashingUtility.CreateSalt();
                return (newSalt, PasswordHashingUtility.CreateVerifier(password, newSalt));
            });

            // Encrypts every note under the new password; the vault is unlocked afterwards.
            await NoteEncryptionRequestsService.SetEncryptionPassword(password, salt, verifier);

            Dialog.PasswordBox.Clear();
            Dialog.PasswordRepeatBox.Clear();
            await CloseDialog(true);
        }
        catch (Exception ex)
        {
            Messages.Insert(0, UiMessage.AsError($"Could not enable encryption: {ex.Message}"));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Only the first box is rated. For example, "abcdefgh1" is 9 characters with lower case and a
    /// digit, giving score 2, which is Weak.
    /// </summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        var password = Dialog.PasswordBox.Password;
        _strength = !string.IsNullOrEmpty(password) ? PasswordStrengthCalculator.Calculate(password) : (SignalStrength?)null;
        // Both properties are derived from _strength, so each needs its own change notice.
        RaisePropertyChanged(() => StrengthKey);
        RaisePropertyChanged(() => StrengthLabel);
    }
}
