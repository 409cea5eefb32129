// Plain stand-in for Belrator's ErrorLogger while App.Tests compiles Belrator's files in; it
// goes once App.Tests references Belrator.
using System;

public static class ErrorLogger
{
    public static void LogFatal(string kind, Exception ex) => Console.Error.WriteLine(kind + ": " + ex);
}
