/*
 * Shows a first-launch dialog with two choices, enabling encryption or skipping, and both close it
 * with a true result. Only the enable choice sets SetupEncryption, so that flag, not the close
 * result, tells the two choices apart.
 */
using System.Windows.Input;
using NeatView.Misc;
using NeatView.ViewModels;
using Ixvanix.Common.Localization;

// ─── FirstLaunchDialog ── first-launch dialog ──
internal sealed class FirstLaunchDialog : DialogViewModel<Views.FirstLaunchDialog> {
    private bool setupEncryption;

    public override string Title => Loc.Get("Dialogs.FirstLaunch.Title");
    public bool SetupEncryption { get => setupEncryption; private set => setupEncryption = value; }
    /// <summary>
    /// Escape runs the same skip path, so SetupEncryption stays false.
    /// </summary>
    protected override ICommand? EscCommand => SkipCommand;
    protected override bool IsFocused() => Dialog.IsKeyboardFocusWithin;

    public ICommand EnableEncryptionCommand => new DelegateCommand(EnableEncryption);
    public ICommand SkipCommand => new DelegateCommand(Skip);

    private void EnableEncryption() {
        SetupEncryption = true;
        CloseDialog(true);
    }

    private void Skip() {
        CloseDialog(true);
    }
}
