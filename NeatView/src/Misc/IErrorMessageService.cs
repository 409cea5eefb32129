/*
 * Declares turning an exception into text and sending log text asynchronously.
 */
using System;
using System.Threading.Tasks;

namespace NeatView.Misc
{
    public interface IErrorMessageService
    {
        string GetFriendlyText(Exception exception);

        Task SendLatestLog(string logText);
    }
}
