// Plain stand-in for CefSharp.Wpf's settings: the values are kept, nothing reads them.
namespace CefSharp.Wpf
{
    public class CefSettings
    {
        public bool PersistSessionCookies { get; set; }

        public string CachePath { get; set; }

        public string RootCachePath { get; set; }

        public LogSeverity LogSeverity { get; set; }

        public string BrowserSubprocessPath { get; set; }

        public string AcceptLanguageList { get; set; }
    }
}
