/*
 * Builds ready-made message dialogs with a single OK button. CreateMessageDialog shows the
 * caller's text with an error icon. The generic-error dialog uses fixed text with the same icon.
 * The error-report and feedback confirmations use fixed thank-you text with an information icon.
 */
using NeatView.ViewModels;
using System.Windows;

public static class MessageDialogFactory
{
    public static TextMessageDialogViewModel CreateMessageDialog(string message)
    {
        return new TextMessageDialogViewModel(message, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public static TextMessageDialogViewModel CreateGenericErrorDialog()
    {
        return new TextMessageDialogViewModel("Something went wrong! Please try again", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public static TextMessageDialogViewModel CreateErrorReportSentDialog()
    {
        return new TextMessageDialogViewModel("Error report was sent! Thank you!", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public static TextMessageDialogViewModel CreateFeedbackSentDialog()
    {
        return new TextMessageDialogViewModel("Your feedback was sent! Thank you!", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
