using System.Windows.Input;
using Ixvanix.Common;
using Ixvanix.Common.Helpers;
using Ixvanix.Models.Settings;
using NeatView.Controls;
using NeatView.Misc;
using NeatView.ViewModels;

/// <summary>
///      ViewModel for the content protection (encryption) settings.
/// </summary>
internal sealed class EncryptionSettingsViewModel: DialogViewModel<Views.EncryptionSettingsView> {
    #region Fields

    /// <summary>
    ///     The settings
    /// </summary>
    private SettingsEncryption mSettings;

    #endregion Fields

    #region Constructors

    /// <summary>
    ///     Initializes a new instance of the <see cref="EncryptionSettingsViewModel" /> class.
    /// </summary>
    public EncryptionSettingsViewModel() {
    }

    #endregion Constructors

    #region Properties

    /// <summary>
    /// Gets or sets the setting service.
    /// </summary>
    public ISettingService SettingService { get; set; }

    /// <summary>
    ///     Gets the encryption settings.
    /// </summary>
    /// <value>The encryption settings.</value>
    public SettingsEncryption Settings {
        // Loaded lazily on first access and then cached. SettingService must be set before any
        // binding reads a property. Setters change this cached instance in place.
        get { return mSettings ?? (mSettings = SettingService.GetSettings<SettingsEncryption>()); }
    }

    /// <summary>
    ///     Whether encryption is currently enabled (determines which rows to show).
    /// </summary>
    public bool IsEncryptionEnabled {
        // Re-read from the cached settings. The dialogs below can change IsEnabled, so
        // RefreshEncryptionState raises change notifications for both flags afterwards.
        get { return Settings.IsEnabled; }
    }

    /// <summary>
    ///     Whether encryption is currently disabled (determines which rows to show).
    /// </summary>
    public bool IsEncryptionDisabled {
        get { return !Settings.IsEnabled; }
    }

    /// <summary>
    ///     Gets or sets whether auto-lock after inactivity is enabled.
    /// </summary>
    public bool AutoLockEnabled {
        get { return Settings.AutoLockEnabled; }
        set {
            Settings.AutoLockEnabled = value;
            RaisePropertyChanged(() => AutoLockEnabled);
        }
    }

    /// <summary>
    ///     Gets or sets the auto-lock timeout in minutes.
    /// </summary>
    public int AutoLockMinutes {
        get { return Settings.AutoLockMinutes; }
        set {
            Settings.AutoLockMinutes = value;
            RaisePropertyChanged(() => AutoLockMinutes);
        }
    }

    /// <summary>
    ///     Minimum allowed value for AutoLockMinutes (used by the slider).
    /// </summary>
    public int MinAutoLockMinutes {
        // Range 1 to 240 minutes is enforced only by the slider that binds these values. The
        // AutoLockMinutes setter itself does not clamp.
        get { return 1; }
    }

    /// <summary>
    ///     Maximum allowed value for AutoLockMinutes (used by the slider).
    /// </summary>
    public int MaxAutoLockMinutes {
        get { return 240; }
    }

    /// <summary>
    ///     Gets the  Icon.
    /// </summary>
    /// <value><see cref="Icon" />.</value>
    public override object Icon {
        get { return FlatIcon.Get("SecurityIcon"); }
    }

    /// <summary>
    ///     Gets the  Display Name.
    /// </summary>
    /// <value><see cref="Title" />.</value>
    public override string Title {
        get { return Ixvanix.Common.Localization.Loc.Get("Settings.Encryption.Title"); }
    }

    /// <summary>
    ///     Gets the command to set a password and enable encryption.
    /// </summary>
    public ICommand SetEncryptionCommand {
        get { return new NeatView.Misc.DelegateCommand(ExecuteSetEncryption); }
    }

    /// <summary>
    ///     Gets the command to change the existing password.
    /// </summary>
    public ICommand ChangePasswordCommand {
        get { return new NeatView.Misc.DelegateCommand(ExecuteChangePassword); }
    }

    /// <summary>
    ///     Gets the command to disable encryption.
    /// </summary>
    public ICommand RemoveEncryptionCommand {
        get { return new NeatView.Misc.DelegateCommand(ExecuteRemoveEncryption); }
    }

    #endregion Properties

    #region Methods

    /// <summary>
    ///     Opens the set-password dialog, then refreshes the encryption state.
    /// </summary>
    private async void ExecuteSetEncryption() {
        var lDialogViewModel = new SetEncryptionViewModel().BuildUp();
        // The refresh waits until the dialog closes, so the rows reflect whatever the user did
        // there, including cancelling.
        await Dialog.dialogOverlay.ShowDialog(lDialogViewModel.AsTitleDialog());
        RefreshEncryptionState();
    }

    /// <summary>
    ///     Opens the change-password dialog, then refreshes the encryption state.
    /// </summary>
    private async void ExecuteChangePassword() {
        var lDialogViewModel = new ChangePasswordViewModel().BuildUp();
        await Dialog.dialogOverlay.ShowDialog(lDialogViewModel.AsTitleDialog());
        RefreshEncryptionState();
    }

    /// <summary>
    ///     Opens the remove-encryption dialog, then refreshes the encryption state.
    /// </summary>
    private async void ExecuteRemoveEncryption() {
        var lDialogViewModel = new RemoveEncryptionViewModel().BuildUp();
        await Dialog.dialogOverlay.ShowDialog(lDialogViewModel.AsTitleDialog());
        RefreshEncryptionState();
    }

    /// <summary>
    ///     Refreshes the encryption-state-dependent properties so the UI rows toggle correctly.
    /// </summary>
    private void RefreshEncryptionState() {
        RaisePropertyChanged(() => IsEncryptionEnabled);
        RaisePropertyChanged(() => IsEncryptionDisabled);
    }

    #endregion Methods
}
