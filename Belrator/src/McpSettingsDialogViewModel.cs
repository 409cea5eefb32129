using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Ixvanix.Common;
using Ixvanix.Common.Localization;
using Ixvanix.Models.Models;
using Ixvanix.Models.Settings;
using Ixvanix.Requests.Requests;
using NeatView.Controls;
using NeatView.Misc;
using NeatView.ViewModels;
using Views;

/// <summary>
/// The MCP server's settings panel: the switches stored in SettingsMcp, the token
/// that authorises a connection, and ready-made configurations to paste into a client.
/// </summary>
internal sealed class McpSettingsViewModel : DialogViewModel<McpSettingsView>
{
    public override object Icon => NeatView.Controls.FlatIcon.Get("McpIcon");
    public override string Title => Loc.Get("Settings.Mcp.Title");

    public ISettingService SettingService { get; set; }

    private SettingsMcp _settings;
    public SettingsMcp Settings => _settings ?? (_settings = SettingService.GetSettings<SettingsMcp>());

    /// <summary>
    /// Whether the listener is actually up. This is the live state, which can
    /// disagree with the stored switch.
    /// </summary>
    public bool IsRunning => NetVerge.HttpServer.HttpServer.Port.HasValue;

    /// <summary>
    /// Whether the endpoint is switched on, and whether the listener is actually up.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (!McpBridge.Enabled)
            {
                return Loc.Get("Settings.Mcp.Status.Disabled");
            }
            if (!IsRunning)
            {
                return Loc.Get("Settings.Mcp.Status.Stopped");
            }
            return Loc.Get("Settings.Mcp.Status.Running");
        }
    }

    /// <summary>
    /// One-liner that registers the server with Claude Code for the current user.
    ///
    /// The path is in double quotes so that a path containing spaces stays a single
    /// argument after the "--".
    /// </summary>
    public string ClaudeCodeCommand => "claude mcp add --scope user belrator -- \"" + ExePath() + "\"" + StdioSuffix();

    /// <summary>
    /// Empty when the resolved executable is the MCP tool itself; otherwise the mode
    /// argument follows the exe as an argument of its own.
    /// </summary>
    private static string StdioSuffix()
    {
        return IsToolExecutable() ? string.Empty : " mcp-stdio";
    }

    private static bool IsToolExecutable()
    {
        return McpServerEntry.IsMcpToolExecutable();
    }

    /// <summary>
    /// The same configuration Claude Desktop's claude_desktop_config.json takes for
    /// any other local MCP server: a command plus its arguments. The backslashes are
    /// doubled because this text is pasted into JSON, where a lone backslash is an
    /// escape sequence.
    /// </summary>
    public string DesktopConfig
    {
        get
        {
            return
                "{\n" +
                "  \"mcpServers\": {\n" +
                "    \"belrator\": {\n" +
                "      \"command\": \"" + ExePath().Replace("\\", "\\\\") + "\",\n" +
                "      \"args\": [" + (IsToolExecutable() ? string.Empty : "\"mcp-stdio\"") + "]\n" +
                "    }\n" +
                "  }\n" +
                "}";
        }
    }

    public bool Enabled
    {
        get => Settings.Enabled;
        set
        {
            Settings.Enabled = value;
            RaisePropertyChanged();
            // The status line depends on the switch, so it is refreshed alongside it.
            RaisePropertyChanged(() => StatusText);

            if (value)
            {
                // The launcher is placed on enabling so that the executable path in the commands
                // below refers to something that exists.
                McpLauncher2.PlaceLauncher();
            }

            // The commands are re-raised after the launcher is placed because the resolved path
            // and the stdio suffix may change once it is there.
            RaisePropertyChanged(() => ClaudeCodeCommand);
            RaisePropertyChanged(() => DesktopConfig);
            RefreshPasskeyView();
        }
    }

    public bool WriteEnabled
    {
        get => Settings.WriteEnabled;
        set { Settings.WriteEnabled = value; RaisePropertyChanged(); }
    }

    public bool AllowUnlock
    {
        get => Settings.AllowUnlock;
        set { Settings.AllowUnlock = value; RaisePropertyChanged(); }
    }

    public bool AutomationEnabled
    {
        get => Settings.AutomationEnabled;
        set { Settings.AutomationEnabled = value; RaisePropertyChanged(); }
    }

    /// <summary>
    /// A new command object is built on every read of the property.
    /// </summary>
    public ICommand CopyClaudeCodeCommand => new DelegateCommand(() => CopyText(ClaudeCodeCommand));
    public ICommand CopyDesktopConfigCommand => new DelegateCommand(() => CopyText(DesktopConfig));
    public ICommand ConnectAssistantCommand => new DelegateCommand(async () => await OpenConnectDialog());

    public ICommand CopyTokenCommand => new DelegateCommand(() => CopyText(McpBridgeHelper.GetToken()));
    public ICommand RotateTokenCommand => new DelegateCommand(RotateToken);

    protected override async Task OnLoaded()
    {
        ApplyStoredToken();

        // Refreshed on the fly rather than only when the dialog opens, so a language
        // change while this dialog is up also retranslates the status line.
        Loc.Current.PropertyChanged += OnLanguageChanged;

        await base.OnLoaded();
    }

    protected override async Task OnReLoaded()
    {
        // A reused page raises Loaded again, so the token is put into the box again.
        RefreshPasskeyView();
        await base.OnReLoaded();
    }

    protected override async Task OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        Loc.Current.PropertyChanged -= OnLanguageChanged;
        await base.OnClosing(e);
    }

    private void OnLanguageChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        RaisePropertyChanged(() => StatusText);
    }

    /// <summary>
    /// Puts the current token into the box once the dialog has finished loading.
    /// </summary>
    private void RefreshPasskeyView()
    {
        var box = Dialog?.PasswordInput;
        if (box == null)
        {
            return;
        }

        // Queued at Loaded priority so it runs after the box has finished its own loading; setting
        // Password earlier can be lost when the template is applied.
        box.Dispatcher.BeginInvoke(new Action(ApplyStoredToken), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void ApplyStoredToken()
    {
        if (Dialog?.PasswordInput != null)
        {
            Dialog.PasswordInput.Password = McpBridgeHelper.GetToken();
        }
    }

    private async void RotateToken()
    {
        var confirm = new TextMessageDialogViewModel(
            Loc.Get("Settings.Mcp.Token.Rotate.Confirm"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        await Dialog.SubDialog.ShowDialog(confirm);
        // Anything other than an explicit Yes, including closing the confirmation, leaves the
        // token as it is.
        if (confirm.Result != MessageBoxResult.Yes)
        {
            return;
        }

        // The stored token is replaced before the box is refreshed; clients holding the old token
        // need the new one pasted in.
        McpBridgeHelper.RenewToken();
        ApplyStoredToken();
    }

    /// <summary>
    /// Opens the dialog that connects the server to an AI assistant.
    /// </summary>
    private async System.Threading.Tasks.Task OpenConnectDialog()
    {
        McpLauncher2.PlaceLauncher();
        var connect = Ixvanix.Common.Helpers.ContainerExtensions.BuildUp(new Ixvanix.App.ViewModels.Mcp.McpConnectDialogViewModel());
        // Falls back to the global overlay when this panel has no dialog of its own; if neither
        // exists the connect dialog is not shown.
        var overlay = Dialog?.SubDialog ?? SubDialogOverlay.GetGlobalOverlay();
        if (overlay != null)
        {
            await overlay.ShowDialog(NeatView.Misc.DialogsUtil.AsTitleDialog(connect));
        }
    }

    private static string ExePath()
    {
        return McpServerEntry.ResolveExecutablePath();
    }

    private static void CopyText(string text)
    {
        // Clipboard.SetText throws when another process holds the clipboard open; a failed copy is
        // ignored rather than crashing the panel.
        try
        {
            Clipboard.SetText(text);
        }
        catch (Exception)
        {
        }
    }
}

internal static class McpConfigManager
{
    /// <summary>
    /// Whether the server is already configured in that file. The file is re-read on
    /// every call rather than cached.
    /// </summary>
    public static bool HasBelratorEntry(McpServerEntry entry)
    {
        if (entry == null || string.IsNullOrEmpty(entry.GetEndpoint()))
        {
            return false;
        }

        try
        {
            // "configured" has to agree with what Connect will accept as shape -
            // it treats a non-object section as unreadable.
            var root = ReadConfig(entry.GetEndpoint());
            // A section that is present but not an object yields false here, matching the
            // WrongShape refusal in Connect.
            var section = root?[entry.GetServersKey()] as Newtonsoft.Json.Linq.JObject;
            return section?["belrator"] != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Puts the Belrator server into the file, and says what it needed to change.
    /// </summary>
    public static ViewStateHolder Connect(McpServerEntry entry)
    {
        if (entry == null || string.IsNullOrEmpty(entry.GetEndpoint()))
        {
            return ConfigFailure(Loc.Get("Mcp.Connect.Error.NoPath"));
        }

        try
        {
            Newtonsoft.Json.Linq.JObject root;
            if (File.Exists(entry.GetEndpoint()))
            {
                try
                {
                    root = ReadConfig(entry.GetEndpoint());
                }
                catch (Newtonsoft.Json.JsonException parse)
                {
                    return ConfigFailure(Loc.Get("Mcp.Connect.Error.Unreadable", parse.Message));
                }
            }
            else
            {
                root = new Newtonsoft.Json.Linq.JObject();
            }
            // Reached only if the file vanished between the existence check and the read, because
            // a file that exists but does not parse throws and returns above.
            if (root == null)
            {
                // Present but unreadable. Replacing it with a new object would destroy the
                // editor's own settings over something fixable.
                return ConfigFailure(Loc.Get("Mcp.Connect.Error.Unreadable", entry.GetEndpoint()));
            }

            var section = root[entry.GetServersKey()] as Newtonsoft.Json.Linq.JObject;
            if (section == null)
            {
                // The key exists but holds an array, string or other non-object; overwriting it
                // would discard the user's value, so this stops instead.
                if (root[entry.GetServersKey()] != null)
                {
                    return ConfigFailure(Loc.Get("Mcp.Connect.Error.WrongShape", entry.GetServersKey()));
                }
                section = new Newtonsoft.Json.Linq.JObject();
                root[entry.GetServersKey()] = section;
            }

            var wanted = McpClientRegistry.BuildServerEntry();

            // Already the shape we would write: nothing to change.
            var stored = section["belrator"];
            // DeepEquals compares structure, so an identical entry leaves the file untouched and
            // no backup is written; a differing entry, even one the user tuned by hand, is
            // replaced whole.
            if (stored != null && Newtonsoft.Json.Linq.JToken.DeepEquals(stored, wanted))
            {
                var kept = new ViewStateHolder();
                kept.SetMode(McpMessageKind.Unchanged);
                kept.SetLabel(Loc.Get("Mcp.Connect.Auto.Connected", entry.DisplayName));
                return kept;
            }

            section["belrator"] = wanted;

            var backup = WriteConfig(entry.GetEndpoint(), root);

            var result = new ViewStateHolder();
            result.SetMode(McpMessageKind.Success);
            result.SetLabel(entry.GetLink());
            result.SetTitle(backup);
            return result;
        }
        catch (UnauthorizedAccessException)
        {
            return ConfigFailure(Loc.Get("Mcp.Connect.Error.Denied", entry.GetEndpoint()));
        }
        catch (IOException io)
        {
            return ConfigFailure(Loc.Get("Mcp.Connect.Error.Io", io.Message));
        }
        catch (Exception e)
        {
            return ConfigFailure(e.Message);
        }
    }

    /// <summary>
    /// A failed result carrying the message to show.
    /// </summary>
    private static ViewStateHolder ConfigFailure(string message)
    {
        var result = new ViewStateHolder();
        // Default is the kind the connect dialog shows as a failure; every other kind reads as done.
        result.SetMode(McpMessageKind.Default);
        result.SetLabel(message);
        return result;
    }

    /// <summary>
    /// Takes the Belrator server back out of the file, leaving the rest untouched.
    /// </summary>
    public static ViewStateHolder Disconnect(McpServerEntry entry)
    {
        // Disconnect never creates the file, unlike Connect, so a missing file is reported rather
        // than treated as empty.
        if (entry == null || string.IsNullOrEmpty(entry.GetEndpoint()) || !File.Exists(entry.GetEndpoint()))
        {
            return ConfigFailure(Loc.Get("Mcp.Connect.Error.NoPath"));
        }

        try
        {
            Newtonsoft.Json.Linq.JObject root;
            try
            {
                root = ReadConfig(entry.GetEndpoint());
            }
            catch (Newtonsoft.Json.JsonException parse)
            {
                return ConfigFailure(Loc.Get("Mcp.Connect.Error.Unreadable", parse.Message));
            }

            var section = root?[entry.GetServersKey()] as Newtonsoft.Json.Linq.JObject;
            // Nothing to remove counts as success and the file is not rewritten, so disconnecting
            // twice is harmless and makes no extra backups.
            if (section?["belrator"] == null)
            {
                var gone = new ViewStateHolder();
                gone.SetMode(McpMessageKind.Success);
                gone.SetLabel(Loc.Get("Mcp.Connect.Removed", entry.DisplayName));
                return gone;
            }

            section.Remove("belrator");
            var backup = WriteConfig(entry.GetEndpoint(), root);

            var result = new ViewStateHolder();
            result.SetMode(McpMessageKind.Success);
            result.SetLabel(Loc.Get("Mcp.Connect.Removed", entry.DisplayName));
            result.SetTitle(backup);
            return result;
        }
        catch (Exception e)
        {
            return ConfigFailure(e.Message);
        }
    }

    /// <summary>
    /// Returns null when the file does not exist. A file that does not parse throws,
    /// so that a file which is already broken is never silently replaced by a fresh object.
    /// </summary>
    private static Newtonsoft.Json.Linq.JObject ReadConfig(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var text = File.ReadAllText(path);
        // An empty or whitespace-only file counts as an empty object rather than a parse error, so
        // a freshly created blank config can still be filled in.
        if (string.IsNullOrWhiteSpace(text))
        {
            return new Newtonsoft.Json.Linq.JObject();
        }

        // Comments are loaded because they occur in hand-edited settings files, and
        // are written back with the rest of the file.
        return Newtonsoft.Json.Linq.JObject.Parse(text, new Newtonsoft.Json.Linq.JsonLoadSettings
        {
            CommentHandling = Newtonsoft.Json.Linq.CommentHandling.Load,
            LineInfoHandling = Newtonsoft.Json.Linq.LineInfoHandling.Ignore
        });
    }

    /// <summary>
    /// Writes the file through a temporary file, keeping a timestamped backup of the
    /// previous one. Returns the backup's path, or null when there was no file yet.
    /// </summary>
    private static string WriteConfig(string path, Newtonsoft.Json.Linq.JObject root)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        string backup = null;
        if (File.Exists(path))
        {
            backup = path + ".belrator-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            File.Copy(path, backup, true);
        }

        // The new text goes to a sibling file first so the real file is only ever swapped whole; a
        // failure while writing leaves the existing config as it was, with at most a leftover temp
        // file.
        var temp = path + ".belrator-tmp";
        // UTF-8 without a byte-order mark, since some readers of these files reject a leading BOM.
        File.WriteAllText(temp, root.ToString(Newtonsoft.Json.Formatting.Indented), new UTF8Encoding(false));
        if (File.Exists(path))
        {
            // With a null backup name, File.Replace swaps the temp file into place without keeping
            // a second copy; the copy made above is the backup the caller is told about.
            File.Replace(temp, path, null);
        }
        else
        {
            // File.Move fails if the destination exists, which is why the existing-file case goes
            // through File.Replace instead.
            File.Move(temp, path);
        }

        return backup;
    }
}

/// <summary>
/// Asks for the password of an export file and reads the notes it holds.
///
/// Nothing is imported here: the caller takes the password and the notes once
/// the dialog closes.
/// </summary>
internal sealed class ImportPasswordDialogViewModel : DialogViewModel<ImportPasswordDialog>
{
    private readonly string _path;
    private readonly ObservableCollection<UiMessage> _uiMessages = new ObservableCollection<UiMessage>();
    private INotesRequestsService _notesRequestsService;
    private string _password;
    private List<NoteExportItem> _notes;

    public ImportPasswordDialogViewModel(string path)
    {
        // The dialog cannot be closed by the frame while this is set; only Confirm's success path
        // and Cancel clear it before closing.
        PreventClose = true;
        _path = path;
    }

    public override string Title => Loc.Get("Dialogs.ImportPassword.Title");

    protected override System.Windows.Input.ICommand EscCommand => CancelCommand;
    public ICommand CancelCommand => new DelegateCommand(Cancel);

    protected override bool IsFocused() { return Dialog.IsKeyboardFocusWithin; }

    protected override Task OnLoaded()
    {
        Dialog.passwordBox.Focus();
        return base.OnLoaded();
    }

    public ICommand ConfirmCommand => new DelegateCommand(Confirm);

    public INotesRequestsService NotesRequestsService
    {
        get => _notesRequestsService;
        set => _notesRequestsService = value;
    }

    public ObservableCollection<UiMessage> Messages => _uiMessages;

    /// <summary>
    /// The password that opened the export file.
    /// </summary>
    public string Password
    {
        get => _password;
        private set => _password = value;
    }

    public List<NoteExportItem> Notes
    {
        get => _notes;
        private set => _notes = value;
    }

    private async void Confirm()
    {
        // Old messages are cleared first so a retry shows only the latest error.
        _uiMessages.Clear();

        var password = Dialog.passwordBox.Password;

        // An empty password is rejected locally without reading the file.
        if (string.IsNullOrEmpty(password))
        {
            _uiMessages.Add(UiMessage.AsError(Loc.Get("Dialogs.ImportPassword.Error.EnterPassword")));
            return;
        }

        IsBusy = true;

        try
        {
            _notes = await _notesRequestsService.GetExportPreview(_path, password);
            // Password is set only after the preview succeeds, so the caller never receives a
            // password that failed to open the file.
            Password = password;

            // Cleared just before closing; on any failure it stays set, so the dialog remains open
            // for another try.
            PreventClose = false;
            CloseDialog(true);
        }
        catch (BelratorFileException e) when (e.Error == BelratorFileError.WrongPassword)
        {
            _uiMessages.Add(UiMessage.AsError(Loc.Get("Dialogs.ImportPassword.Error.IncorrectPassword")));
        }
        catch (Exception e)
        {
            _uiMessages.Add(UiMessage.AsError(ImportNotesViewModel.GetImportErrorMessage(e)));
        }
        finally
        {
            // Busy is reset in every path, including after a successful close.
            IsBusy = false;
        }
    }

    private void Cancel()
    {
        PreventClose = false;
        CloseDialog(false);
    }
}
