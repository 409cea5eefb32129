/*
 * Collects free-text feedback and three star ratings, logs them through FeatureUsageLogger and
 * sends the text with values taken from the resulting payload to the feedback service. Send
 * disables the command while busy, shows a success or error overlay, and closes the dialog with
 * true either way.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Ixvanix.Requests.Requests;
using Views;
using GalaSoft.MvvmLight.Command;
using Ixvanix.Common.Localization;
using NeatView.Controls;
using NeatView.Misc;
using NeatView.ViewModels;

internal sealed class RatingViewModel : DialogViewModel<RatingDialog>
{
    private string _feedback;
    private IUserFeedbackRequestsService _userFeedbackRequestsService;
    private readonly RelayCommand _sendCommand;

    public RatingViewModel()
    {
        // Sending is allowed only when not busy and the feedback has text, so changes to IsBusy or
        // Feedback must raise CanExecuteChanged.
        _sendCommand = new RelayCommand(
            execute: Send,
            canExecute: () => !IsBusy && !string.IsNullOrEmpty(Feedback));
    }

    public override string Title => Loc.Get("Dialogs.Rating.Title");
    public IUserFeedbackRequestsService UserFeedbackRequestsService
    {
        get => _userFeedbackRequestsService;
        set => _userFeedbackRequestsService = value;
    }
    public string Feedback
    {
        get => _feedback;
        set
        {
            if (value==_feedback) return;
            _feedback = value;
            SendCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged();
        }
    }
    public override object Icon => FlatIcon.Get("SmileIcon");

    // The stars given in the dialog, 0 while none is given.
    public int DesignRating { get; set; }
    public int PerformanceRating { get; set; }
    public int FunctionalityRating { get; set; }

    protected override ICommand EscCommand => CloseCommand;
    public RelayCommand SendCommand => _sendCommand;

    /// <summary>
    /// An exception from SendFeedback surfaces at the await and leads to the error overlay instead
    /// of the success one.
    /// </summary>
    private async void Send()
    {
        try
        {
            IsBusy = true;
            SendCommand.RaiseCanExecuteChanged();

            // Runs on the thread pool; SendFeedback itself routes the logging call through
            // GuiUtils.Invoke.
            await Task.Run(() => SendFeedback());
            await Dialog.DialogOverlay.ShowDialog(DialogsUtil.Information(Loc.Get("Dialogs.Rating.SuccessMessage")));
            CloseDialog(true);
        }
        catch (Exception)
        {
            await Dialog.DialogOverlay.ShowDialog(DialogsUtil.Error(module: "PostToServerAndClose"));
            CloseDialog(true);
        }
        finally
        {
            IsBusy = false;
            SendCommand.RaiseCanExecuteChanged();
        }
    }

    private async Task SendFeedback()
    {
        FeedbackPayload payload = null;
        // The lambda assigns payload, which the next line reads, so the logging call must have
        // completed by then.
        GuiUtils.Invoke(() => payload = FeatureUsageLogger.Instance.LogUserFeedback(Feedback, DesignRating, PerformanceRating, FunctionalityRating), true);
        await UserFeedbackRequestsService.SendFeedback(Feedback, payload.tt(), payload.tv(), payload.tu());
    }

    protected override bool IsFocused()
    {
        // Returns false while the overlay's background border is visible, even if keyboard focus
        // is inside the dialog.
        return !Dialog.DialogOverlay.IsBackgroundBorderVisible && Dialog.IsKeyboardFocusWithin;
    }
}
