// Plain stand-in for the browser, host and request context behind a ChromiumWebBrowser: it keeps
// the preferences and dictionary words it is given, with no Chromium to pass them to.
using System.Collections.Generic;

namespace CefSharp.Wpf
{
    internal sealed class StandInBrowser : IBrowser, IBrowserHost, IRequestContext
    {
        private readonly Dictionary<string, object> _preferences = new Dictionary<string, object>();
        private readonly HashSet<string> _dictionaryWords = new HashSet<string>();

        public IRequestContext RequestContext => this;

        public IBrowserHost GetHost() => this;

        public void AddWordToDictionary(string word) => _dictionaryWords.Add(word);

        public bool SetPreference(string name, object value, out string error)
        {
            _preferences[name] = value;
            error = null;
            return true;
        }
    }
}
