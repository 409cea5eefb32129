/*
 * Shows an error message, either the given text or the friendly text the static
 * ErrorMessageService gives for an exception, and falls back to a localized generic message when
 * that text is null. When a service is set and the dialog is reportable, the user can send the
 * latest log tagged with the source and the message. On success an information dialog is shown and
 * the dialog then closes; on failure IsError is set.
 */
using System;
using System.Windows.Input;
using NeatView.Misc;
using NeatView.Views;

namespace NeatView.ViewModels
{
  public class ErrorMessageDialogViewModel : DialogViewModel<ErrorMessageDialog>
  {
    private readonly string _source;
    private bool _isError;
    public string Message { get; }

    public static IErrorMessageService ErrorMessageService { get; set; }

    public ErrorMessageDialogViewModel(string message, string source = "Generic", bool isReportable = true)
    {
      _source = NormalizeSource(source);
      Message = message ?? NeatLoc.Get("NeatView.ErrorDialog.SomethingWentWrong");
      IsReportable = isReportable;
    }

    public ErrorMessageDialogViewModel(Exception ex, string source = "Generic", bool isReportable = true)
    {
      _source = NormalizeSource(source);
      Message = ErrorMessageService?.GetFriendlyText(ex) ?? NeatLoc.Get("NeatView.ErrorDialog.SomethingWentWrong");
      IsReportable = isReportable;
    }

    public bool IsReportable { get; }

    public bool IsError
    {
      get => _isError;
      private set
      {
        if (value == _isError) return;
        _isError = value;
        RaisePropertyChanged();
      }
    }

    public bool CanSendReport => ErrorMessageService != null && IsReportable;

    public ICommand SendLatestLogCommand => new DelegateCommand(OnSendLatestLogCommand);
    /// <summary>
    /// Runs as a fire-and-forget command action, so failures are caught here: any exception sets
    /// IsError, and IsBusy is reset in finally either way.
    /// </summary>
    private async void OnSendLatestLogCommand()
    {
      try
      {
        IsBusy = true;
        IsError = false;

        await ErrorMessageService.SendLatestLog(_source + ": " + Message);
        await Dialog.SubDialogOverlay.ShowDialog(DialogsUtil.Information(NeatLoc.Get("NeatView.ErrorDialog.ReportSent")));
        CloseDialog();
      }
      catch (Exception)
      {
        IsError = true;
      }
      finally
      {
        IsBusy = false;
      }
    }

    private static string NormalizeSource(string source)
    {
      if (string.IsNullOrWhiteSpace(source))
      {
        return "Generic";
      }

      return source;
    }
  }
}
