using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Ixvanix.Common.Localization;
using GalaSoft.MvvmLight;
using NeatView.Misc;
using NeatView.ViewModels;
using Views;


namespace Ixvanix.App.ViewModels.Mcp
{
    /// <summary>
    /// Dialog logic for connecting an MCP client: a client catalogue with
    /// automatic, command and manual connection modes. Connect registers the
    /// server in the chosen client's MCP config file.
    /// </summary>
    class McpConnectDialogViewModel : DialogViewModel<McpConnectDialog>
    {
        private McpServerEntry _selected;
        private string _resultMessage;
        private bool _resultIsError;
        private bool _showManualSteps;

        public McpConnectDialogViewModel()
        {
            // Clients always holds the registry's entries in order; the first recommended one is
            // preselected, else the first entry, else null on an empty list.
            Clients = new ObservableCollection<McpServerEntry>(McpClientRegistry.GetClients());
            Selected = Clients.FirstOrDefault(c => c.IsRecommended) ?? Clients.FirstOrDefault();
        }


        public override string Title =>
            Loc.Get("Mcp.Connect.Title");

        // Escape closes the dialog.
        protected override System.Windows.Input.ICommand EscCommand => CloseCommand;

        protected override bool IsFocused()
        {
            return Dialog.IsKeyboardFocusWithin;
        }


        public ObservableCollection<McpServerEntry> Clients { get; }

        public McpServerEntry Selected
        {
            get => _selected;
            set
            {
                // The backing fields are set directly rather than through property setters, so one
                // RaiseAll below refreshes every derived binding at once.
                _selected = value;

                // A new selection invalidates any previous connect result and
                // collapses the manual block it revealed.
                _resultMessage = null;
                _resultIsError = false;
                _showManualSteps = false;

                // Every computed property reads Selected, so all of them must be re-raised, not
                // just this one.
                RaiseAll();
            }
        }

        /// <summary>
        /// String mirror of <see cref="Selected"/> so the view can two-way bind
        /// to clients by Id.
        /// </summary>
        public string SelectedId
        {
            get => Selected?.GetName();
            set
            {
                // An unknown Id is ignored and the current selection kept, so a stale or mistyped
                // value from the view never clears Selected.
                McpServerEntry match = Clients.FirstOrDefault(c => c.GetName() == value);
                if (match != null)
                    Selected = match;
            }
        }


        // Selected-client properties. All recomputed from Selected.

        public bool IsAutomatic => Selected != null && Selected.GetTransport() == ConnectionMode.Automatic;
        public bool IsCommand => Selected != null && Selected.GetTransport() == ConnectionMode.Command;
        public bool IsManual => Selected != null && Selected.GetTransport() == ConnectionMode.Manual;

        /// <summary>
        /// Whether the step-by-step block is visible. Manual clients show it
        /// from the start; an Automatic client reveals it only on request
        /// (<see cref="CanShowManualSteps"/>) or after a failed connect.
        /// </summary>
        public bool AreStepsVisible => IsManual
            || (_showManualSteps);

        /// <summary>
        /// Offered only to Automatic clients and hidden once the block is open; Manual clients show
        /// their steps from the start anyway.
        /// </summary>
        public bool CanShowManualSteps => IsAutomatic
            && (!_showManualSteps);

        /// <summary>
        /// An empty list rather than null keeps an ItemsControl bound to Steps from receiving null
        /// when nothing is selected.
        /// </summary>
        public IEnumerable<string> Steps => Selected != null
            ? Selected.Steps
            : new List<string>();

        public string Snippet => Selected?.Snippet;
        public string Command => Selected?.Command;

        public string ConfigPath => Selected?.GetEndpoint();
        public bool HasConfigPath => !string.IsNullOrEmpty(Selected?.GetEndpoint());

        /// <summary>
        /// Display line for the config file path, or null when there is none.
        /// </summary>
        public string ConfigPathLabel => HasConfigPath
            ? Loc.Get("Mcp.Connect.Auto.Path", Selected.GetEndpoint())
            : null;

        /// <summary>
        /// IsInstalled is queried on each read; HasHomeUrl and NotInstalledHint read it again, so
        /// every RaiseAll repeats the check.
        /// </summary>
        public bool IsSelectedInstalled => Selected != null && Selected.IsInstalled();

        /// <summary>
        /// Hint shown when the selected client appears not to be installed;
        /// null when it is installed or for the "other" entry.
        /// </summary>
        public string NotInstalledHint => Selected != null && !Selected.IsInstalled() && Selected.GetName() != "other"
            ? Loc.Get("Mcp.Connect.NotInstalled.Hint", Selected.DisplayName)
            : null;

        /// <summary>
        /// Whether the selected client shows a homepage link: it has a homepage
        /// and is NOT installed on this machine (installed clients need no "get
        /// it" link).
        /// </summary>
        public bool HasHomeUrl => !string.IsNullOrEmpty(Selected?.GetVersion())
            && !IsSelectedInstalled;

        /// <summary>
        /// Built even when HasHomeUrl is false; visibility is left to the view.
        /// </summary>
        public string GetItLabel => Selected != null
            ? Loc.Get("Mcp.Connect.Get", Selected.DisplayName)
            : null;

        /// <summary>
        /// Whether Ixvanix is already registered in the selected client's MCP
        /// config — drives the button wording.
        /// </summary>
        public bool IsConnected => IsAutomatic && McpConfigManager.HasBelratorEntry(Selected);

        public string ConnectButtonLabel => Selected != null
            ? Loc.Get(IsConnected
                ? "Mcp.Connect.Auto.Update"
                : "Mcp.Connect.Auto.Button", Selected.DisplayName)
            : null;

        public string AutoBody => Selected != null
            ? Loc.Get("Mcp.Connect.Auto.Body", Selected.DisplayName)
            : null;

        /// <summary>
        /// Whether to offer a Disconnect action (only when there is something
        /// registered to remove).
        /// </summary>
        public bool CanDisconnect => IsAutomatic && IsConnected;

        /// <summary>
        /// Whether the command client's executable resolves on the user's PATH.
        /// Used only to adjust the advice shown; the command is copyable
        /// regardless.
        /// </summary>
        public bool IsCommandOnPath => IsCommand
            && ResolveOnPath(Selected.GetFolder()) != null;

        /// <summary>
        /// Advice for a command-only client, depending on whether its
        /// executable was found on PATH.
        /// </summary>
        public string CommandHint
        {
            get
            {
                if (!IsCommand)
                    return null;

                // The PATH lookup runs twice per read here, once via IsCommandOnPath and again
                // when the view reads that property itself.
                return IsCommandOnPath
                    ? Loc.Get("Mcp.Connect.Command.OnPath")
                    : Loc.Get("Mcp.Connect.Command.NotOnPath", Selected.GetFolder(), Selected.DisplayName);
            }
        }

        public string ResultMessage => _resultMessage;
        public bool HasResult => !string.IsNullOrEmpty(_resultMessage);
        public bool ResultIsError => _resultIsError;


        /// <summary>
        /// A fresh command object is created on every read; the getter holds no cached instance.
        /// </summary>
        public System.Windows.Input.ICommand ConnectCommand => new DelegateCommand(OnConnect);
        public System.Windows.Input.ICommand DisconnectCommand => new DelegateCommand(OnDisconnect);
        public System.Windows.Input.ICommand CopySnippetCommand => new DelegateCommand(() => Copy(Snippet));
        public System.Windows.Input.ICommand CopyCommandCommand => new DelegateCommand(() => Copy(Command));
        public System.Windows.Input.ICommand OpenFolderCommand => new DelegateCommand(OnOpenFolder);
        public System.Windows.Input.ICommand ShowManualStepsCommand => new DelegateCommand(OnShowManualSteps);
        public System.Windows.Input.ICommand OpenHomeUrlCommand => new DelegateCommand(OnOpenHomeUrl);


        private void OnConnect()
        {
            // Connect writes the client's config file, which only Automatic clients support; other
            // modes silently do nothing.
            if (!IsAutomatic)
                return;

            ViewStateHolder result = McpConfigManager.Connect(Selected);
            _resultMessage = result.GetLabel();
            // A result whose IsNotDefaultMode is true counts as success; anything else is shown as
            // an error.
            _resultIsError = !result.IsNotDefaultMode();

            // On success the client is registered, so the manual route is
            // redundant and stays collapsed behind its own button. On failure the
            // manual block stays revealed so the user can copy by hand.
            if (!result.IsNotDefaultMode())
                _showManualSteps = true;

            RaiseAll();
        }

        private void OnDisconnect()
        {
            // There is no mode check here, unlike OnConnect; the view exposes this action only
            // when CanDisconnect is true.
            ViewStateHolder result = McpConfigManager.Disconnect(Selected);
            _resultMessage = result.GetLabel();
            _resultIsError = !result.IsNotDefaultMode();

            RaiseAll();
        }

        private void OnOpenFolder()
        {
            string configPath = Selected?.GetEndpoint();
            if (string.IsNullOrEmpty(configPath))
                return;

            try
            {
                // Prefer revealing the actual config file; otherwise open its
                // folder, creating it when missing (the file itself may not
                // exist yet).
                if (File.Exists(configPath))
                {
                    // The /select switch makes Explorer open the parent folder with the file
                    // highlighted; the quotes keep paths with spaces in one argument.
                    Process.Start("explorer.exe", $"/select,\"{configPath}\"");
                }
                else
                {
                    string folder = Path.GetDirectoryName(configPath);
                    // A bare file name has no directory part, and there is nothing to open then.
                    if (string.IsNullOrEmpty(folder))
                        return;

                    // CreateDirectory is a side effect of merely viewing the folder, so the user
                    // can drop the config file in by hand.
                    if (!Directory.Exists(folder))
                        Directory.CreateDirectory(folder);

                    Process.Start("explorer.exe", $"\"{folder}\"");
                }
            }
            catch (Exception ex)
            {
                // A failure to launch Explorer or create the folder is logged and swallowed so the
                // dialog stays open.
                ErrorLogger.LogFatal("MCP connect: open folder", ex);
            }
        }

        private void OnOpenHomeUrl()
        {
            try
            {
                // The value is passed to the shell, which opens a URL in the default browser.
                if (!string.IsNullOrEmpty(Selected?.GetVersion()))
                    Process.Start(Selected.GetVersion());
            }
            catch (Exception ex)
            {
                ErrorLogger.LogFatal("MCP connect: open url", ex);
            }
        }

        /// <summary>
        /// Expand the step-by-step block of an Automatic client on demand,
        /// without falling back to the Manual mode.
        /// </summary>
        private void OnShowManualSteps()
        {
            _showManualSteps = true;
            RaiseAll();
        }


        /// <summary>
        /// Whether an executable name resolves on the user's PATH (PATHEXT
        /// consulted on Windows). Best-effort only: it informs the command
        /// client's advice, never blocks the copy-to-clipboard action, which
        /// always works. Returns the first match or null.
        /// </summary>
        private static string ResolveOnPath(string executable)
        {
            if (string.IsNullOrEmpty(executable))
                return null;

            try
            {
                // When PATHEXT is unset, a fixed fallback list of three extensions is used. Each
                // PATH entry is tried with every extension in order, e.g. "node" with ".EXE" then
                // ".CMD".
                string[] pathExts = (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT")
                    .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                string[] dirs = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                    .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string dir in dirs)
                {
                    foreach (string ext in pathExts)
                    {
                        // Trim covers PATH entries with stray spaces around the separators. A bad
                        // entry makes Path.Combine throw, and the catch below then ends the whole
                        // search with null.
                        string candidate = Path.Combine(dir.Trim(), executable + ext);
                        if (File.Exists(candidate))
                            return candidate;
                    }
                }
            }
            catch (Exception)
            {
                // Ignore: this is advisory only.
            }

            return null;
        }

        private static void Copy(string text)
        {
            // Clipboard.SetText throws on null, so nothing is copied when the selected client has
            // no snippet or command.
            if (string.IsNullOrEmpty(text))
                return;

            try
            {
                System.Windows.Clipboard.SetText(text);
            }
            catch (Exception)
            {
                // Clipboard may be locked by another process. Ignore: the text is
                // still on screen to copy by hand.
            }
        }

        private void RaiseAll()
        {
            // An empty property name tells WPF bindings that every property of this object
            // changed.
            RaisePropertyChanged(string.Empty);
        }
    }
}
