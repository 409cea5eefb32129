// Plain stand-in for the CefSharp enums the app names (it only casts ints to the menu ones).
namespace CefSharp
{
    public enum LogSeverity
    {
        Fatal = 4
    }

    public enum CefMenuCommand
    {
    }

    public enum CefEventFlags
    {
    }
}
