/*
 * Picks the text to show a user for an exception, and forwards log text to a sender that is set
 * through the property before use.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Ixvanix.Common.Exceptions;
using NeatView.Misc;

public sealed class ErrorMessageService2 : IErrorMessageService
{
    private IMessageSender errorReportService;

    public ErrorMessageService2() { }

    public IMessageSender ErrorReportService
    {
        get => errorReportService;
        set => errorReportService = value;
    }

    public async Task SendLatestLog(string logText)
    {
        await ErrorReportService.SendMessage(logText);
    }

    /// <summary>
    /// The checks run in order: aggregate first, then exceptions whose message is meant for users,
    /// then web errors carrying content under a "Content" data key, and finally the plain message.
    /// </summary>
    public string GetFriendlyText(Exception exception)
    {
        if (exception is AggregateException)
            return (exception as AggregateException).InnerExceptions.FirstOrDefault()?.Message;

        if (exception is UiException || exception is FriendlyException)
            return exception.Message;

        string content = null;
        if (exception is WebException)
        {
            var webException = exception as WebException;
            // A WebException without the Content entry returns null rather than its own message.
            if (webException.Data?.Contains("Content") != true)
                return null;
            content = webException.Data["Content"].ToString();
        }

        // Empty content falls back to the exception's message.
        return !string.IsNullOrEmpty(content) ? content : exception.Message;
    }
}
