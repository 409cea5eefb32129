/*
 * Dialog view model for changing the encryption password. Save reads the three password boxes and
 * checks them in order. Off the UI thread it then verifies the current password against the stored
 * salt and verifier, and derives a fresh salt and verifier for the new password. It passes both
 * passwords and the new pair to the encryption request service. Errors are inserted at the top of
 * Messages, above the no-recovery warning added on load, while typing in the new-password box
 * updates a strength key and label for the view.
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
using System.Windows;
using System.Windows.Input;

internal sealed partial class ChangePasswordViewModel : DialogViewModel<Views.ChangePasswordDialog>
{
    private SettingsEncryption _settingsEncryption;
    private bool _isBusy;
    private SignalStrength? _strength;
    private readonly ObservableCollection<UiMessage> _messages = new ObservableCollection<UiMessage>();

    public ChangePasswordViewModel()
    {
    }

    private static UiMessage CreateNoRecoveryWarning()
    {
        return UiMessage.AsWarning(Loc.Get("Dialogs.ChangePassword.Warning.NoRecovery"));
    }

    public ISettingService SettingService { get; set; }
    public INoteEncryptionRequestsService NoteEncryptionRequestsService { get; set; }

    /// <summary>
    /// Fetched from the setting service on first call and cached in the field, so later saves reuse
    /// the same settings object.
    /// </summary>
    private SettingsEncryption GetEncryptionSettings() => _settingsEncryption ??= this.SettingService.GetSettings<SettingsEncryption>();

    public override string Title => Loc.Get("Dialogs.ChangePassword.Title");
    public override object Icon => FlatIcon.Get("SecurityIcon");

    public ObservableCollection<UiMessage> Messages => _messages;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            _isBusy = value;
            this.RaisePropertyChanged(() => this.IsBusy);
        }
    }

    /// <summary>
    /// Enum member name of the current strength; empty while _strength is null, which is before any
    /// typing or after the new-password box is emptied.
    /// </summary>
    public string StrengthKey => _strength.HasValue ? _strength.Value.ToString() : string.Empty;

    public string StrengthLabel => _strength.HasValue ? PasswordStrengthCalculator.GetLabel(_strength.Value) : string.Empty;

    /// <summary>
    /// Raises both derived properties because both read this one field.
    /// </summary>
    private void SetStrength(SignalStrength? strength)
    {
        _strength = strength;
        this.RaisePropertyChanged(() => this.StrengthKey);
        this.RaisePropertyChanged(() => this.StrengthLabel);
    }

    /// <summary>
    /// The warning added here is the first message, and Save's removal rule keeps it at the bottom
    /// of Messages.
    /// </summary>
    protected override Task OnLoaded()
    {
        this.Messages.Add(CreateNoRecoveryWarning());
        this.Dialog.NewPasswordBox.PasswordChanged += this.OnNewPasswordChanged;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Escape acts like Cancel and closes the dialog with a false result.
    /// </summary>
    protected override ICommand EscCommand => this.CancelCommand;

    protected override bool IsFocused() => this.Dialog.IsKeyboardFocusWithin;

    public ICommand CancelCommand => new DelegateCommand(this.Cancel);
    public ICommand SaveCommand => new DelegateCommand(this.Save);

    private async void Save()
    {
        var input = new PasswordChangeInput();
        input.currentPassword = this.Dialog.CurrentPasswordBox.Password;
        input.newPassword = this.Dialog.NewPasswordBox.Password;
        string confirmPassword = this.Dialog.ConfirmPasswordBox.Password;

        // Messages is either [warning] or [error, warning], so removing index 0 only when there
        // are two drops the previous error but never the warning. Example: after a mismatch,
        // Messages is [mismatch, warning], and the next Save removes the mismatch before
        // validating again.
        if (this.Messages.Count > 1)
        {
            this.Messages.RemoveAt(0);
        }

        // Checks run in this order and stop at the first failure, before IsBusy is set, so only
        // one error shows at a time.
        if (string.IsNullOrEmpty(input.currentPassword))
        {
            this.Messages.Insert(0, UiMessage.AsError(Loc.Get("Dialogs.ChangePassword.Error.CurrentPasswordEmpty")));
            return;
        }

        if (string.IsNullOrEmpty(input.newPassword))
        {
            this.Messages.Insert(0, UiMessage.AsError(Loc.Get("Dialogs.ChangePassword.Error.NewPasswordEmpty")));
            return;
        }

        if (input.newPassword != confirmPassword)
        {
            this.Messages.Insert(0, UiMessage.AsError(Loc.Get("Dialogs.ChangePassword.Error.PasswordMismatch")));
            return;
        }

        // The finally block clears IsBusy on every exit from here, including the early returns for
        // a wrong password or a failed service call.
        this.IsBusy = true;
        try
        {
            var context = new PasswordChangeContext();
            context.input = input;
            context.salt = this.GetEncryptionSettings().Salt;
            context.passwordVerifier = this.GetEncryptionSettings().PasswordVerifier;

            // Verification runs on a worker thread so the dialog stays responsive; the await
            // resumes on the UI thread before Messages is changed.
            if (!await Task.Run(() => context.VerifyCurrentPassword()))
            {
                this.Messages.Insert(0, UiMessage.AsError(Loc.Get("Dialogs.ChangePassword.Error.IncorrectPassword")));
                return;
            }

            // A new salt is generated rather than reusing the stored one for the new password.
            var (newSalt, newPasswordVerifier) = await Task.Run(() => context.input.CreateNewPasswordVerifier());

            try
            {
                // Only this call's exceptions are shown, formatted into the localized failure
                // text; the dialog stays open so the user can try again.
                await this.NoteEncryptionRequestsService.ChangeEncryptionPassword(context.input.currentPassword, context.input.newPassword, newSalt, newPasswordVerifier);
            }
            catch (Exception ex)
            {
                this.Messages.Insert(0, UiMessage.AsError(string.Format(Loc.Get("Dialogs.ChangePassword.Error.Failed"), ex.Message)));
                return;
            }

            // The boxes are cleared before closing so the typed passwords no longer sit in the
            // controls.
            this.Dialog.CurrentPasswordBox.Clear();
            this.Dialog.NewPasswordBox.Clear();
            this.Dialog.ConfirmPasswordBox.Clear();
            this.CloseDialog(true);
        }
        finally
        {
            this.IsBusy = false;
        }
    }

    /// <summary>
    /// An empty box gives a null strength, which blanks both the key and the label.
    /// </summary>
    private void OnNewPasswordChanged(object sender, RoutedEventArgs e)
    {
        string password = this.Dialog.NewPasswordBox.Password;
        SignalStrength? strength;
        if (!string.IsNullOrEmpty(password))
        {
            strength = PasswordStrengthCalculator.Calculate(password);
        }
        else
        {
            strength = null;
        }

        this.SetStrength(strength);
    }

    private void Cancel()
    {
        this.CloseDialog(false);
    }

    private sealed partial class PasswordChangeInput
    {
        public string currentPassword;
        public string newPassword;
    }

    private sealed partial class PasswordChangeContext
    {
        /// <summary>
        /// Copied from the stored encryption settings when Save starts.
        /// </summary>
        public string salt;
        public string passwordVerifier;
        public PasswordChangeInput input;
    }
}

internal sealed partial class ChangePasswordViewModel
{
    private sealed partial class PasswordChangeContext
    {
        /// <summary>
        /// Checks the typed current password against the salt and verifier taken from settings.
        /// </summary>
        public bool VerifyCurrentPassword() => PasswordHashingUtility.VerifyPassword(input.currentPassword, salt, passwordVerifier);
    }

    private sealed partial class PasswordChangeInput
    {
        /// <summary>A fresh salt and the verifier of the new password under it.</summary>
        public (string, string) CreateNewPasswordVerifier()
        {
            // The salt is created first because the verifier is computed under it.
            var newSalt = PasswordHashingUtility.CreateSalt();
            return (newSalt, PasswordHashingUtility.CreateVerifier(newPassword, newSalt));
        }
    }
}
