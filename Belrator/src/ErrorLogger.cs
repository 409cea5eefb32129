/*
 * Appends a readable report of an exception and its inner exceptions to Log.txt in the logs
 * directory. A static lock serializes writers within the process, and short retries cover
 * IOException from other writers. Every failure is swallowed, so logging never throws back to the
 * caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;

public static class ErrorLogger
{
    private static readonly object _lock = new object();

    public static void LogFatal(string kind, Exception ex)
    {
        try
        {
            var filePath = Path.Combine(DirectoryConfigurationProvider.GetLogsDir(), "Log.txt");
            var msg = ExceptionMessage(kind, ex);
            lock (_lock)
            {
                // Trace: attempts run with retries at 1 through 5, with a 50 ms sleep after each
                // of the first four failures. The fifth IOException is rethrown and absorbed by
                // the outer catch, so the worst case is five attempts and about 200 ms of waiting.
                var retries = 1;
                while (true)
                {
                    try
                    {
                        File.AppendAllText(filePath, msg);
                        return;
                    }
                    catch (IOException)
                    {
                        if (retries > 4)
                            throw;
                    }
                    Thread.Sleep(50);
                    retries++;
                }
            }
        }
        catch { /* we tried */ }
    }

    /// <summary>
    /// The header has the kind and local time in invariant culture. Then type name, message and
    /// stack trace are written for each exception down the InnerException chain.
    /// </summary>
    private static string ExceptionMessage(string kind, Exception ex)
    {
        var writer = new StringWriter(CultureInfo.InvariantCulture);
        try
        {
            writer.WriteLine(kind + @"-----------------------------------------------------------------------");
            writer.WriteLine(@"Date : " + DateTime.Now.ToString(CultureInfo.InvariantCulture));
            writer.WriteLine();
            while (ex != null)
            {
                writer.WriteLine(ex.GetType().FullName);
                writer.WriteLine(@"Message : " + ex.Message);
                writer.WriteLine(@"StackTrace : " + ex.StackTrace);
                ex = ex.InnerException;
            }
            return writer.ToString();
        }
        finally
        {
            writer.Dispose();
        }
    }
}
