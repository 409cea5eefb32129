/*
 * Asks for the settings password and checks it against the stored salt and verifier, keeping it in
 * Password only once it matches. Confirm shows an error message for an empty entry, a wrong
 * password or any exception, and closes the dialog with true only on success.
 */
using Ixvanix.Common;
using Ixvanix.Common.Localization;
using Ixvanix.Models.Settings;
using NeatView.Controls;
using NeatView.Misc;
using NeatView.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

internal sealed class PasswordPromptViewModel : DialogViewModel<Views.PasswordPromptDialog>
{
    private SettingsEncryption _settingsEncryption;
    private ISettingService _settingService;

    public PasswordPromptViewModel()
    {
    }

    public override string Title => Loc.Get("Dialogs.PasswordPrompt.Title");

    protected override ICommand EscCommand => CloseCommand;

    protected override bool IsFocused() => Dialog.IsKeyboardFocusWithin;

    protected override System.Threading.Tasks.Task OnLoaded()
    {
        Dialog.PasswordInput.Focus();
        return base.OnLoaded();
    }

    public ISettingService SettingService
    {
        get => _settingService;
        set => _settingService = value;
    }

    /// <summary>
    /// Fetched from SettingService on first use and then cached, so SettingService must be set
    /// before Confirm runs.
    /// </summary>
    private SettingsEncryption Encryption => _settingsEncryption ?? (_settingsEncryption = SettingService.GetSettings<SettingsEncryption>());

    private readonly ObservableCollection<UiMessage> _messages = new();
    public ObservableCollection<UiMessage> Messages => _messages;

    public string Password { get; private set; }

    /// <summary>
    /// Each read creates a new command.
    /// </summary>
    public ICommand ConfirmCommand => new DelegateCommand(Confirm);

    private async void Confirm()
    {
        _messages.Clear();
        var password = Dialog.PasswordInput.Password;
        if (string.IsNullOrEmpty(password))
        {
            _messages.Add(UiMessage.AsError(Loc.Get("Dialogs.PasswordPrompt.Error.EnterPassword")));
            return;
        }

        try
        {
            // Keeps the dialog open while the check runs; the finally block resets both flags on
            // every path.
            IsBusy = true;
            PreventClose = true;

            var salt = Encryption.Salt;
            var verifier = Encryption.PasswordVerifier;

            // Verification runs on the thread pool so the dialog stays responsive.
            var valid = await System.Threading.Tasks.Task.Run(() =>
                PasswordHashingUtility.VerifyPassword(password, salt, verifier));

            if (!valid)
            {
                _messages.Add(UiMessage.AsError(Loc.Get("Dialogs.PasswordPrompt.Error.IncorrectPassword")));
                return;
            }

            Password = password;
            // Cleared before CloseDialog, since the finally block would reset it only after the
            // close call.
            PreventClose = false;
            CloseDialog(true);
        }
        catch (Exception ex)
        {
            _messages.Add(UiMessage.AsError(ex.Message));
        }
        finally
        {
            IsBusy = false;
            PreventClose = false;
        }
    }
}
