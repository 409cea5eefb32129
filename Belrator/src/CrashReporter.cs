/*
 * Turns an unhandled exception into a logged fatal entry and a readable report for the user. The
 * report goes first to the app's report window and, if that cannot be shown, to a plain message
 * box. A static flag marks that a report is on screen, so a crash raised while one is showing is
 * only logged. ReportCrash catches failures at every step, so reporting a crash does not throw
 * back to its caller.
 */
using System;
using System.Text;
using System.Windows;
using Ixvanix.Common.Implementation;

public static class CrashReporter
{
    // A dialog for a second exception raised from inside another dialog would draw this one again and again, so one that arrives while a dialog is already up keeps what it was too busy to say.
    private static bool isReporting;

    public static void ReportCrash(Exception exception, string source)
    {
        if (isReporting)
        {
            LogCrash(source, exception);
            return;
        }
        try
        {
            isReporting = true;

            // Logging comes before building and showing the report, so the entry exists even if
            // the dialog step fails.
            LogCrash(source, exception);

            string report = BuildReport(exception, source);
            // ShowDialog blocks until the window closes, so the flag stays set for as long as the
            // report is open.
            if (!TryShowReportWindow(report))
                ShowMessageBox(report);
        }
        catch
        {
            return;
        }
        finally
        {
            // Clearing the flag in finally lets a later, unrelated crash show its own dialog.
            isReporting = false;
        }
    }

    private static void LogCrash(string source, Exception exception)
    {
        try { ErrorLogger.LogFatal(source, exception); }
        // Before the logger exists the failure has nowhere to go but the dialog below.
        catch { }
    }

    private static bool TryShowReportWindow(string report)
    {
        try
        {
            System.Windows.Threading.Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return false;

            // A WPF window must be created on its dispatcher's thread. From any other thread,
            // Invoke runs it there and waits until it closes.
            if (dispatcher.CheckAccess())
                new ErrorReportWindow(report).ShowDialog();
            else
                dispatcher.Invoke(new Action(() => new ErrorReportWindow(report).ShowDialog()));
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void ShowMessageBox(string report)
    {
        try
        {
            MessageBox.Show(report, "Belrator ran into a problem", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch { }
    }

    private static string BuildReport(Exception exception, string source)
    {
        StringBuilder builder = new StringBuilder("Belrator ran into a problem and needs to close.");
        builder.AppendLine();
        builder.AppendLine();
        builder.Append("Source: ").AppendLine(source);
        try
        {
            // The version line is optional: a null provider or a throwing lookup just leaves it
            // out rather than losing the report.
            if (AppInfoProvider.Instance != null)
                builder.Append("Version: ").Append(AppInfoProvider.Instance.Version).AppendLine(Environment.Is64BitProcess ? " (64-bit)" : " (32-bit)");
        }
        catch { }

        builder.AppendLine();
        // Walks the InnerException chain outermost first, writing one block per exception. For
        // example, a TargetInvocationException wrapping an IOException yields two blocks.
        for (Exception current = exception; current != null; current = current.InnerException)
        {
            builder.AppendLine(current.GetType().FullName);
            builder.Append("Message: ").AppendLine(current.Message);
            builder.Append("StackTrace: ").AppendLine(current.StackTrace);
            builder.AppendLine();
        }
        return builder.ToString();
    }
}
