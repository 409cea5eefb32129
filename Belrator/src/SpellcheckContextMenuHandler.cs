using System;
using Ixvanix.Common.Localization;

/// <summary>
/// Context menu handler for editor fields.
/// Provides Cut, Copy, Paste, Select All and spell check suggestions.
/// </summary>
internal sealed class SpellcheckContextMenuHandler: CefSharp.IContextMenuHandler {
    private const int CommandCut = 26501;
    private const int CommandCopy = 26502;
    private const int CommandPaste = 26503;
    private const int CommandSelectAll = 26504;
    private const int CommandAddWord = 26505;
    /// <summary>
    /// Suggestion ids start above the fixed commands (26501 to 26505). With up to 90 suggestions
    /// they take 26510 to 26599, so no other command may use an id in that range.
    /// </summary>
    private const int SuggestionCommandBase = 26510;

    /// <summary>
    /// Initializes a new instance of the <see cref="SpellcheckContextMenuHandler" /> class.
    /// </summary>
    public SpellcheckContextMenuHandler() { }

    /// <summary>
    /// Called before a context menu is displayed. Builds Belrator's custom menu items.
    /// Default CEF items are cleared; labels are localized.
    /// </summary>
    public void OnBeforeContextMenu(CefSharp.IWebBrowser aWebBrowserControl, CefSharp.IBrowser aBrowserControl,
                                    CefSharp.IFrame aFrame, CefSharp.IContextMenuParams aParams,
                                    CefSharp.IMenuModel aModel) {
        // Clearing first removes the default CEF items, so only the items added below appear.
        aModel.Clear();

        // Check if text is selected (for Copy option)
        bool lHasSelection = !string.IsNullOrEmpty(aParams.SelectionText);

        // Check if text field can be edited (for Paste option)
        bool lCanPaste = aParams.IsEditable;

        // Suggestions only when the click is on a marked-misspelled word in an editable field.
        if (lCanPaste) {
            string lMisspelled = aParams.MisspelledWord;
            if (!string.IsNullOrEmpty(lMisspelled)) {
                var lSuggestions = aParams.DictionarySuggestions;
                if (lSuggestions != null && lSuggestions.Count > 0) {
                    // At most 90 suggestions are shown. Their command ids run from 26510 to 26599.
                    // OnContextMenuCommand accepts exactly that range (base + 0 to base + 89), so
                    // these two limits must change together.
                    int lMax = Math.Min(lSuggestions.Count, 90);
                    for (int lIndex = 0; lIndex < lMax; lIndex++) {
                        aModel.AddItem((CefSharp.CefMenuCommand) (SuggestionCommandBase + lIndex),
                                       lSuggestions[lIndex]);
                    }
                } else {
                    // The placeholder reuses the first suggestion id but is disabled, so it can
                    // never reach ReplaceMisspelling.
                    aModel.AddItem((CefSharp.CefMenuCommand) SuggestionCommandBase,
                                   Loc.Get("Editor.ContextMenu.NoSuggestions"));
                    aModel.SetEnabled((CefSharp.CefMenuCommand) SuggestionCommandBase, false);
                }
                aModel.AddSeparator();
                aModel.AddItem((CefSharp.CefMenuCommand) CommandAddWord,
                               Loc.Get("Editor.ContextMenu.AddToDictionary", lMisspelled));
                aModel.AddSeparator();
            }
        }

        if (lHasSelection) {
            aModel.AddItem((CefSharp.CefMenuCommand) CommandCut, Loc.Get("Editor.ContextMenu.Cut"));
            aModel.AddItem((CefSharp.CefMenuCommand) CommandCopy, Loc.Get("Editor.ContextMenu.Copy"));
        }

        if (lCanPaste) {
            aModel.AddItem((CefSharp.CefMenuCommand) CommandPaste, Loc.Get("Editor.ContextMenu.Paste"));
        }

        if (lHasSelection || lCanPaste) {
            aModel.AddSeparator();
        }

        aModel.AddItem((CefSharp.CefMenuCommand) CommandSelectAll, Loc.Get("Editor.ContextMenu.SelectAll"));
    }

    /// <summary>
    /// Called when a context menu command is selected by the native CEF menu.
    /// </summary>
    public bool OnContextMenuCommand(CefSharp.IWebBrowser aWebBrowserControl, CefSharp.IBrowser aBrowserControl,
                                     CefSharp.IFrame aFrame, CefSharp.IContextMenuParams aParams,
                                     CefSharp.CefMenuCommand aCommandId, CefSharp.CefEventFlags aEventFlags) {
        int lCmd = (int) aCommandId;
        // Upper bound is base + 89, matching the 90-item cap in OnBeforeContextMenu.
        if (lCmd >= SuggestionCommandBase && lCmd <= SuggestionCommandBase + 89) {
            int lIdx = lCmd - SuggestionCommandBase;
            var lSuggestions = aParams.DictionarySuggestions;
            // The suggestion list is read again from the params when the command arrives. The
            // index check guards against a list shorter than the one the menu was built from.
            if (lSuggestions != null && lIdx < lSuggestions.Count) {
                CefSharp.WebBrowserExtensions.ReplaceMisspelling(aBrowserControl, lSuggestions[lIdx]);
                return true;
            }
            return false;
        }

        switch (lCmd) {
        case CommandCut:
            aFrame.Cut();
            return true;
        case CommandCopy:
            aFrame.Copy();
            return true;
        case CommandPaste:
            aFrame.Paste();
            return true;
        case CommandSelectAll:
            aFrame.SelectAll();
            return true;
        case CommandAddWord:
            if (!string.IsNullOrEmpty(aParams.MisspelledWord)) {
                aBrowserControl.GetHost().AddWordToDictionary(aParams.MisspelledWord);
                return true;
            }
            return false;
        }

        return false;
    }

    /// <summary>
    /// Called when the context menu is dismissed.
    /// </summary>
    public void OnContextMenuDismissed(CefSharp.IWebBrowser aWebBrowserControl, CefSharp.IBrowser aBrowserControl,
                                     CefSharp.IFrame aFrame) {
    }

    public bool RunContextMenu(CefSharp.IWebBrowser aWebBrowserControl, CefSharp.IBrowser aBrowserControl,
                               CefSharp.IFrame aFrame, CefSharp.IContextMenuParams aParams, CefSharp.IMenuModel aModel,
                               CefSharp.IRunContextMenuCallback aCallback) {
        // Returning false lets CEF show its native menu built from the model, which is why
        // OnContextMenuCommand receives the chosen command.
        return false;
    }
}
