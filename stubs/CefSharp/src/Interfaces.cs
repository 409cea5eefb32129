// Plain stand-in for the CefSharp interfaces the app uses: browser, host, request context,
// frame and the context-menu handler with its parameters.
using System.Collections.Generic;

namespace CefSharp
{
    /// <summary>
    /// Empty here; CefSharp's IWebBrowser declares navigation, script and browser members.
    /// </summary>
    public interface IWebBrowser
    {
    }

    public interface IBrowser
    {
        IBrowserHost GetHost();
    }

    public interface IBrowserHost
    {
        IRequestContext RequestContext { get; }

        void AddWordToDictionary(string word);
    }

    public interface IRequestContext
    {
        bool SetPreference(string name, object value, out string error);
    }

    public interface IFrame
    {
        void Cut();

        void Copy();

        void Paste();

        void SelectAll();
    }

    public interface IContextMenuParams
    {
        string SelectionText { get; }

        bool IsEditable { get; }

        string MisspelledWord { get; }

        List<string> DictionarySuggestions { get; }
    }

    public interface IMenuModel
    {
        bool Clear();

        bool AddItem(CefMenuCommand commandId, string label);

        bool AddSeparator();

        bool SetEnabled(CefMenuCommand commandId, bool enabled);
    }

    /// <summary>
    /// Empty here; CefSharp's callback has Continue and Cancel.
    /// </summary>
    public interface IRunContextMenuCallback
    {
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);

        bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);

        void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);

        bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }
}
