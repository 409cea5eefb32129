/*
 * View model for a dialog where the user describes an error, can give an email, and chooses
 * whether to attach the error log. These are sent through ErrorReportService, which is set from
 * outside. The send command is enabled only while the dialog is not busy and the description is
 * not empty. The ErrorDescription setter and the send method re-query that state. On success an
 * information dialog is shown and the dialog closes with true. On failure an error dialog is shown
 * and keyboard focus is put back on the dialog.
 */
using NeatView.ViewModels;
using GalaSoft.MvvmLight.Command;
using System.Windows.Input;
using NeatView.Misc;
using System;
using Ixvanix.Common.Localization;
using NeatView.Controls;
using Views;

internal sealed class ErrorReportDialogViewModel : DialogViewModel<ReportErrorDialog>
{
    private string _errorDescription;
    private string _email;
    private readonly RelayCommand _sendErrorReportChannelCommand;
    private bool _isAttachErrorLogAllowed = true;

    public ErrorReportDialogViewModel()
    {
        _sendErrorReportChannelCommand = new RelayCommand(OnSendErrorReport, CanSendErrorReport);
    }

    /// <summary>
    /// Must be assigned before sending, since OnSendErrorReport calls it directly.
    /// </summary>
    public IMessageSender ErrorReportService { get; set; }

    public string ErrorDescription
    {
        get => _errorDescription;
        set
        {
            if (value == _errorDescription)
                return;

            _errorDescription = value;
            // Re-checks CanSendErrorReport, so the send command turns on or off as the description
            // becomes empty or not.
            SendErrorReportCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged();
        }
    }

    public string Email
    {
        get => _email;
        set
        {
            if (value == _email)
                return;

            _email = value;
            RaisePropertyChanged();
        }
    }

    protected override ICommand EscCommand => CloseCommand;

    public bool IsAttachErrorLogAllowed
    {
        get => _isAttachErrorLogAllowed;
        set => _isAttachErrorLogAllowed = value;
    }

    public RelayCommand SendErrorReportCommand => _sendErrorReportChannelCommand;

    public override string Title => Loc.Get("Dialogs.ReportError.Title");

    public override object Icon => FlatIcon.Get("BugIcon");

    private async void OnSendErrorReport()
    {
        IsBusy = true;
        // IsBusy is now true, so this disables the command and blocks a second send while the
        // first is awaited.
        SendErrorReportCommand.RaiseCanExecuteChanged();
        try
        {
            await ErrorReportService.SendMessage(ErrorDescription, IsAttachErrorLogAllowed, Email);

            await Dialog.dialogOverlay.ShowDialog(DialogsUtil.Information(Loc.Get("Dialogs.ReportError.SuccessMessage")));
            CloseDialog(true);
        }
        catch (Exception)
        {
            await Dialog.dialogOverlay.ShowDialog(DialogsUtil.Error());
            GuiUtils.Invoke(() =>
            {
                // Making the dialog focusable before calling Focus lets it take keyboard focus
                // back once the error dialog has closed.
                Dialog.Focusable = true;
                Dialog.Focus();
            });
        }
        finally
        {
            // Runs on both success and failure, so the command is re-enabled whenever a
            // description is still present.
            IsBusy = false;
            SendErrorReportCommand.RaiseCanExecuteChanged();
        }
    }

    protected override bool IsFocused()
    {
        // Counts as focused only when no nested overlay dialog covers it and keyboard focus is
        // inside the dialog.
        return !Dialog.dialogOverlay.IsBackgroundBorderVisible && Dialog.IsKeyboardFocusWithin;
    }

    private bool CanSendErrorReport()
    {
        return !IsBusy && !string.IsNullOrEmpty(ErrorDescription);
    }
}
