using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using Ixvanix.Common;
using Ixvanix.Common.Helpers;
using Ixvanix.Common.Localization;
using Ixvanix.Common.Storage;
using Ixvanix.Models.Models;
using Ixvanix.Models.Models.Misc;
using Ixvanix.Models.Settings;
using MediatR;
using Microsoft.Extensions.Logging;
using NeatView.Controls;
using NeatView.Misc;
using NeatView.ViewModels;

/// <summary>
///     Builds configuration.
/// </summary>
internal sealed class DirectoryConfigurationProvider : Microsoft.Extensions.Configuration.ConfigurationProvider {
    #region Fields

    /// <summary>
    ///     The directory where data is saved. By default, data is saved in application data folder.
    /// </summary>
    static string sDataDir;

    /// <summary>
    ///     The directory where temporary data such as images is saved.
    /// </summary>
    static string sTempDir;

    #endregion Fields

    #region Constructors

    /// <summary>
    ///     Initializes a new instance of the <see cref="DirectoryConfigurationProvider" /> class.
    /// </summary>
    public DirectoryConfigurationProvider() { }

    #endregion Constructors

    #region Methods

    /// <summary>
    ///     Loads the (key, value) pairs.
    /// </summary>
    /// <remarks>
    ///     This method will be called anytime the data is reloaded.
    /// </remarks>
    public override void Load() {
        // Order matters: GetDataDir must run before GetTempDir and GetImageTempDir, so that under
        // unit tests the temp path is the per-run data folder rather than the system temp folder.
        Data["DataDir"]           = GetDataDir();
        Data["LogsDir"]           = GetLogsDir();
        Data["ImageTempDir"]      = GetImageTempDir();
        Data["TempDir"]           = GetTempDir();
        Data["InstallationDir"]   = AppDomain.CurrentDomain.BaseDirectory;
    }

    /// <summary>
    ///     Gets the temporary directory where images are temporarily saved in. Will create it if missing.
    /// </summary>
    /// <returns>System.String.</returns>
    public static string GetImageTempDir() {
        string lDir = Path.Combine(GetTempDir(), "images");

        // CreateDirectory would succeed even if the folder already exists. The Exists check just
        // avoids the extra call.
        if (!Directory.Exists(lDir)) Directory.CreateDirectory(lDir);

        return lDir;
    }

    /// <summary>
    ///     Gets the default DataDir.
    /// </summary>
    /// <returns>System.String.</returns>
    public static string GetDataDir() {
        // The path is cached once it has been resolved. Later calls never create the directory
        // again, even if it has been deleted meanwhile.
        if (!string.IsNullOrEmpty(sDataDir)) return sDataDir;

        // Each test run gets its own randomly named folder under the working directory, so runs do
        // not share data.
        if (Ixvanix.Common.Helpers.Utils.IsUnitTest()) {
            var lDir = Directory.CreateDirectory(Directory.GetCurrentDirectory() + "\\LaunchesData\\" +
                                                 Ixvanix.Common.Helpers.Utils.RandomString(10)).FullName;

            // The temp dir is pointed at the same per-run folder before GetTempDir caches a path.
            // This only takes effect when GetDataDir runs before GetTempDir, which Load does for
            // the first call.
            sTempDir = lDir;
            return sDataDir = lDir;
        }

        var lPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelratorData");
        if (!Directory.Exists(lPath)) Directory.CreateDirectory(lPath);

        return sDataDir = lPath;
    }

    /// <summary>
    ///     Default temporary directory.
    /// </summary>
    /// <returns>System.String.</returns>
    public static string GetTempDir() {
        if (!string.IsNullOrEmpty(sTempDir)) return sTempDir;

        // This directory is not removed here, so its content persists between runs.
        var lPath = Path.Combine(Path.GetTempPath(), "Belrator");
        if (!Directory.Exists(lPath)) Directory.CreateDirectory(lPath);

        return sTempDir = lPath;
    }

    /// <summary>
    ///     Gets the default LogsDir.
    /// </summary>
    /// <returns>System.String.</returns>
    public static string GetLogsDir() {
        // The logs folder sits inside the data folder, so it follows the per-run folder during
        // unit tests.
        var lPath = Path.Combine(GetDataDir(), "Logs");

        if (!Directory.Exists(lPath)) Directory.CreateDirectory(lPath);

        return lPath;
    }

    #endregion Methods
}

/// <summary>
///     Class SqliteStorageReader. This class implements the
///     <see cref="IRelationalDbStorageReader" />
///     <see cref="System.IDisposable" />
/// </summary>
/// <seealso cref="IRelationalDbStorageReader" />
/// <seealso cref="System.IDisposable" />
public sealed class SqliteStorageReader: IRelationalDbStorageReader, IDisposable {
    #region Fields

    /// <summary>
    ///     The SQLite reader
    /// </summary>
    private readonly System.Data.SQLite.SQLiteDataReader mReader;

    #endregion Fields

    #region Constructors

    /// <summary>
    ///     Initializes a new instance of the <see cref="SqliteStorageReader" /> class.
    /// </summary>
    /// <param name="aReader">The SQLite data reader.</param>
    public SqliteStorageReader(System.Data.SQLite.SQLiteDataReader aReader) { mReader = aReader; }

    #endregion Constructors

    #region Methods

    /// <summary>
    ///     Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
    /// </summary>
    public void Dispose() { mReader.Close(); }

    /// <summary>
    ///     Reads the next record
    /// </summary>
    /// <returns>True if succeeded, false if not.</returns>
    public bool ReadNext() { return mReader.Read(); }

    /// <summary>
    ///     Gets a string field at specific index
    /// </summary>
    /// <param name="aCol">The column index</param>
    /// <returns>the string value.</returns>
    public string GetString(int aCol) { return mReader.GetString(aCol); }

    /// <summary>
    ///     Gets a int field at specific index
    /// </summary>
    /// <param name="aCol">The column index.</param>
    /// <returns>the int value.</returns>
    public int GetInt(int aCol) { return mReader.GetInt32(aCol); }

    /// <summary>
    ///     Gets a decimal field at specific index
    /// </summary>
    /// <param name="aCol">The column index.</param>
    /// <returns>the decimal value.</returns>
    public decimal GetDecimal(int aCol) { return mReader.GetDecimal(aCol); }

    /// <summary>
    ///     Gets a long field at specific index
    /// </summary>
    /// <param name="aCol">The column index.</param>
    /// <returns>the long value.</returns>
    public long GetLong(int aCol) { return mReader.GetInt64(aCol); }

    /// <summary>
    /// Gets a double field at specific index
    /// </summary>
    /// <param name="aCol">The column index.</param>
    /// <returns>the double value.</returns>
    public double GetDouble(int aCol) { return mReader.GetDouble(aCol); }

    #endregion Methods
}

/// <summary>
///     Base parameters for all scheduled jobs in Belrator.
/// </summary>
internal sealed class DefaultScheduledJobParameters: Ixvanix.Common.Jobs.BaseScheduledJobParameters {
    #region Constructors

    /// <summary>
    ///     Initializes a new instance of the <see cref="DefaultScheduledJobParameters" /> class.
    /// </summary>
    public DefaultScheduledJobParameters() { }

    #endregion Constructors
}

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

/// <summary>
///     Configures the main database entity ids and connects the relational database.
/// </summary>
internal sealed class DatabaseInitializationHandler: BaseRequestHandler, IRequestHandler<InitializeSettingsRequest> {
    #region Fields

    /// <summary>
    /// The relational database storage service
    /// </summary>
    private readonly IRelationalDbStorageService mDbStorage;

    /// <summary>
    ///     The storage services.
    /// </summary>
    private readonly IStorageService mStorageService;

    #endregion Fields

    #region Constructors

    /// <summary>
    ///     Initializes a new instance of the <see cref="DatabaseInitializationHandler" /> class.
    /// </summary>
    /// <param name="aStorageService">The storage services.</param>
    /// <param name="aDbStorage">The relational database storage service.</param>
    /// <param name="aLogger">A logger</param>
    public DatabaseInitializationHandler(IStorageService aStorageService, IRelationalDbStorageService aDbStorage, ILogger<DatabaseInitializationHandler> aLogger)
        : base(aLogger) {
        mStorageService = aStorageService;
        mDbStorage = aDbStorage;
    }

    #endregion Constructors

    #region Methods

    /// <summary>
    /// Handles the specified request.
    /// </summary>
    /// <param name="aRequest">a request.</param>
    /// <param name="aCancellationToken">a cancellation token.</param>
    /// <returns>Task&lt;Unit&gt;.</returns>
    public async Task<Unit> Handle(InitializeSettingsRequest aRequest, System.Threading.CancellationToken aCancellationToken) {
        var lDb = mStorageService.GetDatabase("main");
        // Entity ids must be configured before the storage is connected, so keys are known when
        // the first entities are read or written.
        lDb.ConfigureEntityId<SettingsBase, string>(lX => lX.Id);
        lDb.ConfigureEntityId<ChildWindowLocationInfo, string>(lX => lX.Name);
        lDb.ConfigureEntityId<NoteItem, string>(lX => lX.Id);

        // Connect runs after the entity ids are configured on the main database.
        mDbStorage.Connect();

        return await Task.FromResult(Unit.Value);
    }

    #endregion Methods
}

public sealed class StartupMarker {
    #region Constructors

    /// <summary>
    ///     Initializes a new instance of the <see cref="StartupMarker" /> class.
    /// </summary>

    public StartupMarker() { }

    #endregion Constructors
}

/// <summary>
///      ViewModel for the content protection (encryption) settings.
/// </summary>
internal sealed class EncryptionSettingsViewModel: DialogViewModel<Views.EncryptionSettingsView> {
    #region Fields

    /// <summary>
    ///     The settings
    /// </summary>
    private SettingsEncryption mSettings;

    #endregion Fields

    #region Constructors

    /// <summary>
    ///     Initializes a new instance of the <see cref="EncryptionSettingsViewModel" /> class.
    /// </summary>
    public EncryptionSettingsViewModel() {
    }

    #endregion Constructors

    #region Properties

    /// <summary>
    /// Gets or sets the setting service.
    /// </summary>
    public ISettingService SettingService { get; set; }

    /// <summary>
    ///     Gets the encryption settings.
    /// </summary>
    /// <value>The encryption settings.</value>
    public SettingsEncryption Settings {
        // Loaded lazily on first access and then cached. SettingService must be set before any
        // binding reads a property. Setters change this cached instance in place.
        get { return mSettings ?? (mSettings = SettingService.GetSettings<SettingsEncryption>()); }
    }

    /// <summary>
    ///     Whether encryption is currently enabled (determines which rows to show).
    /// </summary>
    public bool IsEncryptionEnabled {
        // Re-read from the cached settings. The dialogs below can change IsEnabled, so
        // RefreshEncryptionState raises change notifications for both flags afterwards.
        get { return Settings.IsEnabled; }
    }

    /// <summary>
    ///     Whether encryption is currently disabled (determines which rows to show).
    /// </summary>
    public bool IsEncryptionDisabled {
        get { return !Settings.IsEnabled; }
    }

    /// <summary>
    ///     Gets or sets whether auto-lock after inactivity is enabled.
    /// </summary>
    public bool AutoLockEnabled {
        get { return Settings.AutoLockEnabled; }
        set {
            Settings.AutoLockEnabled = value;
            RaisePropertyChanged(() => AutoLockEnabled);
        }
    }

    /// <summary>
    ///     Gets or sets the auto-lock timeout in minutes.
    /// </summary>
    public int AutoLockMinutes {
        get { return Settings.AutoLockMinutes; }
        set {
            Settings.AutoLockMinutes = value;
            RaisePropertyChanged(() => AutoLockMinutes);
        }
    }

    /// <summary>
    ///     Minimum allowed value for AutoLockMinutes (used by the slider).
    /// </summary>
    public int MinAutoLockMinutes {
        // Range 1 to 240 minutes is enforced only by the slider that binds these values. The
        // AutoLockMinutes setter itself does not clamp.
        get { return 1; }
    }

    /// <summary>
    ///     Maximum allowed value for AutoLockMinutes (used by the slider).
    /// </summary>
    public int MaxAutoLockMinutes {
        get { return 240; }
    }

    /// <summary>
    ///     Gets the  Icon.
    /// </summary>
    /// <value><see cref="Icon" />.</value>
    public override object Icon {
        get { return FlatIcon.Get("SecurityIcon"); }
    }

    /// <summary>
    ///     Gets the  Display Name.
    /// </summary>
    /// <value><see cref="Title" />.</value>
    public override string Title {
        get { return Ixvanix.Common.Localization.Loc.Get("Settings.Encryption.Title"); }
    }

    /// <summary>
    ///     Gets the command to set a password and enable encryption.
    /// </summary>
    public ICommand SetEncryptionCommand {
        get { return new NeatView.Misc.DelegateCommand(ExecuteSetEncryption); }
    }

    /// <summary>
    ///     Gets the command to change the existing password.
    /// </summary>
    public ICommand ChangePasswordCommand {
        get { return new NeatView.Misc.DelegateCommand(ExecuteChangePassword); }
    }

    /// <summary>
    ///     Gets the command to disable encryption.
    /// </summary>
    public ICommand RemoveEncryptionCommand {
        get { return new NeatView.Misc.DelegateCommand(ExecuteRemoveEncryption); }
    }

    #endregion Properties

    #region Methods

    /// <summary>
    ///     Opens the set-password dialog, then refreshes the encryption state.
    /// </summary>
    private async void ExecuteSetEncryption() {
        var lDialogViewModel = new SetEncryptionViewModel().BuildUp();
        // The refresh waits until the dialog closes, so the rows reflect whatever the user did
        // there, including cancelling.
        await Dialog.dialogOverlay.ShowDialog(lDialogViewModel.AsTitleDialog());
        RefreshEncryptionState();
    }

    /// <summary>
    ///     Opens the change-password dialog, then refreshes the encryption state.
    /// </summary>
    private async void ExecuteChangePassword() {
        var lDialogViewModel = new ChangePasswordViewModel().BuildUp();
        await Dialog.dialogOverlay.ShowDialog(lDialogViewModel.AsTitleDialog());
        RefreshEncryptionState();
    }

    /// <summary>
    ///     Opens the remove-encryption dialog, then refreshes the encryption state.
    /// </summary>
    private async void ExecuteRemoveEncryption() {
        var lDialogViewModel = new RemoveEncryptionViewModel().BuildUp();
        await Dialog.dialogOverlay.ShowDialog(lDialogViewModel.AsTitleDialog());
        RefreshEncryptionState();
    }

    /// <summary>
    ///     Refreshes the encryption-state-dependent properties so the UI rows toggle correctly.
    /// </summary>
    private void RefreshEncryptionState() {
        RaisePropertyChanged(() => IsEncryptionEnabled);
        RaisePropertyChanged(() => IsEncryptionDisabled);
    }

    #endregion Methods
}

/// <summary>
/// Keeps keyboard focus on the content of the active tab of a tabbed window.
/// </summary>
public static class TabbedWindowFocusHelper {
    #region Fields

    /// <summary>
    /// Reentrancy guard for the deferred focus attempt.
    /// </summary>
    private static bool sFocusPending;

    #endregion Fields

    #region Methods

    /// <summary>
    /// Hooks the window so that the active tab content is focused after loading, activation and keyboard focus.
    /// </summary>
    public static void HookFocusHandlers(NeatView.Views.TabbedWindow aWindow) {
        // GotKeyboardFocus and Activated can fire many times. The sFocusPending guard in
        // ScheduleFocus collapses those repeats into one running series.
        aWindow.GotKeyboardFocus += (lSerX, lSerE) => ScheduleFocus(aWindow, 0);
        aWindow.Activated += (lSerX, lSerE) => ScheduleFocus(aWindow, 0);
        // Loaded has already fired for a window that is loaded, so the first attempt is scheduled
        // right away instead of waiting for an event that will not come.
        if (aWindow.IsLoaded) {
            ScheduleFocus(aWindow, 0);
            return;
        }

        aWindow.Loaded += (lSerX, lSerE) => ScheduleFocus(aWindow, 0);
    }

    /// <summary>
    /// Schedules a bounded series of focus attempts unless one is already pending.
    /// </summary>
    private static void ScheduleFocus(NeatView.Views.TabbedWindow aWindow, int aAttempt) {
        // One static flag is shared by every hooked window. While any window's series is pending,
        // requests from all windows are dropped.
        if (sFocusPending) return;
        sFocusPending = true;
        // Background priority lets layout and rendering finish before the timer starts, so the tab
        // content has a chance to exist.
        aWindow.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                                       new Action(() => StartFocusTimer(aWindow, aAttempt)));
    }

    /// <summary>
    /// Runs once per scheduled focus series. The timer ticks every 300 ms, and the series ends when
    /// TryFocus returns true or after attempt 30. Starting from attempt 0 that gives at most 31
    /// ticks, about 9.3 seconds. aAttempt is captured by the lambda, so each tick increments the
    /// same variable.
    /// </summary>
    private static void StartFocusTimer(NeatView.Views.TabbedWindow aWindow, int aAttempt) {
        var lTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, aWindow.Dispatcher) {
            Interval = TimeSpan.FromMilliseconds(300)
        };
        lTimer.Tick += (lSerX, lSerE) => {
                          if (TryFocus(aWindow) || aAttempt >= 30) {
                              // Clearing the guard only here keeps every other ScheduleFocus call
                              // ignored while this series is still ticking. If the timer were
                              // stopped without this line, no later focus request would ever be
                              // scheduled again.
                              sFocusPending = false;
                              lTimer.Stop();
                              return;
                          }

                          aAttempt++;
                      };
        lTimer.Start();
    }

    /// <summary>
    /// Moves focus to the current notes page or the first selector in the active tab.
    /// Returns true when no further attempt is needed.
    /// </summary>
    private static bool TryFocus(NeatView.Views.TabbedWindow aWindow) {
        // Returning true here ends the series on purpose. Focus is only redirected while the
        // window is active and the window element itself holds keyboard focus. Once a child
        // element has focus, or the window is inactive, there is nothing left to do.
        if (!aWindow.IsActive || !ReferenceEquals(Keyboard.FocusedElement, aWindow))
            return true;
        // An open subdialog owns focus, so the series stops rather than pulling focus away from
        // it.
        if (HasVisibleOverlay(aWindow))
            return true;

        var lTabControl = (aWindow.DataContext as NeatView.ViewModels.TabbedWindowViewModel)?.TabControl;
        var lTabItem = lTabControl?.AsTabItem(lTabControl.SelectedItem);
        // The tab item may not exist yet while the window is still building its tabs. Returning
        // false lets the timer try again on the next tick.
        if (lTabItem == null)
            return false;

        try {
            var lViewModel = lTabItem.DataContext as NotesPageViewModel;
            if (lViewModel != null) {
                lViewModel.FocusBrowser2();
                return true;
            }

            var lContent = lTabItem.Content as System.Windows.DependencyObject;
            // Returns false when no visible, non-empty selector exists yet, so the next tick
            // retries. Lists that fill in later are picked up this way.
            return lContent != null && FocusSelector(lContent);
        } catch (Exception) {
            // Any exception while focusing ends the series instead of retrying it on every tick.
            return true;
        }
    }

    /// <summary>
    /// Focuses the selected item's container, falling back to the control itself.
    /// </summary>
    private static bool FocusSelector(System.Windows.DependencyObject aRoot) {
        var lSelector = FindSelector(aRoot);
        if (lSelector == null)
            return false;

        if (lSelector.SelectedItem != null) {
            var lContainer = lSelector.ItemContainerGenerator.ContainerFromItem(lSelector.SelectedItem)
                as System.Windows.UIElement;
            // Only a realised, visible container can take focus. With virtualisation
            // ContainerFromItem can return null, and then the selector itself is focused.
            if (lContainer != null && lContainer.IsVisible && lContainer.Focus())
                return true;
        }

        return lSelector.Focus();
    }

    private static System.Windows.Controls.Primitives.Selector FindSelector(System.Windows.DependencyObject aParent) {
        var lSelector = aParent as System.Windows.Controls.Primitives.Selector;
        // ComboBoxes are skipped so focus lands on a list-like selector. Empty or hidden selectors
        // are skipped too, because focusing them would not give a usable selection.
        if (lSelector != null && !(aParent is System.Windows.Controls.ComboBox)
                             && lSelector.IsVisible && lSelector.Items.Count > 0) {
            return lSelector;
        }

        int lChildren = System.Windows.Media.VisualTreeHelper.GetChildrenCount(aParent);
        for (int lIndex = 0; lIndex < lChildren; lIndex++) {
            var lFound = FindSelector(System.Windows.Media.VisualTreeHelper.GetChild(aParent, lIndex));
            if (lFound != null)
                return lFound;
        }

        return null;
    }

    /// <summary>
    /// Returns whether any visible subdialog overlay is open under an element.
    /// </summary>
    internal static bool HasOpenDialog(System.Windows.DependencyObject aElement) {
        return aElement != null && HasVisibleOverlay(aElement);
    }

    private static bool HasVisibleOverlay(System.Windows.DependencyObject aElement) {
        var lOverlay = aElement as NeatView.Controls.SubDialogOverlay;
        if (lOverlay != null && lOverlay.IsBackgroundBorderVisible)
            return true;

        int lCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(aElement);
        for (int lIndex = 0; lIndex < lCount; lIndex++) {
            if (HasVisibleOverlay(System.Windows.Media.VisualTreeHelper.GetChild(aElement, lIndex)))
                return true;
        }

        return false;
    }

    #endregion Methods
}

/// <summary>
/// ViewModel for the "Are you sure you want to delete this note?" dialog.
/// Shows the note name, category, and last edited time with Delete / Cancel buttons.
/// </summary>
internal sealed class DeleteNoteDialogViewModel: DialogViewModel<Views.DeleteNoteDialog> {
    private readonly string mNoteName;
    private readonly string mCategory;
    private readonly DateTime mUpdated;

    public DeleteNoteDialogViewModel(Ixvanix.App.ViewModels.Notes.NoteViewModel aNote) {
        mNoteName = aNote.Name;
        mCategory = aNote.Category;
        mUpdated = aNote.Updated;
    }

    /// <summary>
    /// Dialog title.
    /// </summary>
    public override string Title { get { return Loc.Get("Dialogs.DeleteNote.Title"); } }

    /// <summary>
    /// Escape key cancels the dialog.
    /// </summary>
    protected override System.Windows.Input.ICommand EscCommand {
        // Escape takes the same path as Cancel and closes with false.
        get { return CancelCommand; }
    }

    /// <summary>
    /// Focus is considered inside the dialog when a child element has focus.
    /// </summary>
    protected override bool IsFocused() {
        // Checks focus within the dialog rather than on the dialog element itself, so focus on the
        // Delete button still counts as inside.
        return base.Dialog.IsKeyboardFocusWithin;
    }

    /// <summary>
    /// Name of the note being deleted.
    /// </summary>
    public string NoteName { get { return mNoteName; } }

    /// <summary>
    /// Category; null or empty for uncategorized.
    /// </summary>
    public string Category { get { return mCategory; } }

    /// <summary>
    /// Whether the note has a category.
    /// </summary>
    public bool HasCategory { get { return !string.IsNullOrWhiteSpace(Category); } }

    /// <summary>
    /// Last update time of the note.
    /// </summary>
    public DateTime Updated { get { return mUpdated; } }

    /// <summary>
    /// Formatted "Last edited" text using current culture.
    /// </summary>
    public string LastEditedText {
        get {
            // "g" is the short date plus short time in the current culture.
            return Loc.Get("Dialogs.DeleteNote.LastEdited", Updated.ToString("g"));
        }
    }

    /// <summary>
    /// Confirms deletion and closes the dialog with true.
    /// </summary>
    public ICommand ConfirmCommand { get { return new NeatView.Misc.DelegateCommand(Confirm); } }

    /// <summary>
    /// Cancels and closes the dialog with false.
    /// </summary>
    public ICommand CancelCommand { get { return new NeatView.Misc.DelegateCommand(Cancel); } }

    /// <summary>
    /// Focuses the delete button after the dialog is loaded.
    /// </summary>
    protected override System.Threading.Tasks.Task OnLoaded() {
        // Deferred through GuiUtils so the button is focused once the dialog has loaded.
        NeatView.Misc.GuiUtils.Invoke(FocusDeleteButton, true);
        return base.OnLoaded();
    }

    private void Confirm() { base.CloseDialog(true); }
    private void Cancel() { base.CloseDialog(false); }
    private void FocusDeleteButton() { base.Dialog.DeleteButton.Focus(); }
}

/// <summary>
/// Holds a message kind together with a label and a title.
/// </summary>
internal sealed class ViewStateHolder {
    /// <summary>
    /// The current message kind.
    /// </summary>
    private McpMessageKind mMode;

    /// <summary>
    /// The label.
    /// </summary>
    private string mLabel;

    /// <summary>
    /// The title.
    /// </summary>
    private string mTitle;

    /// <summary>
    /// Gets the current message kind.
    /// </summary>
    public McpMessageKind GetMode() {
        return mMode;
    }

    /// <summary>
    /// Sets the current message kind.
    /// </summary>
    public void SetMode(McpMessageKind value) {
        mMode = value;
    }

    /// <summary>
    /// Gets the label.
    /// </summary>
    public string GetLabel() {
        return mLabel;
    }

    /// <summary>
    /// Sets the label.
    /// </summary>
    public void SetLabel(string value) {
        mLabel = value;
    }

    /// <summary>
    /// Gets the title.
    /// </summary>
    public string GetTitle() {
        return mTitle;
    }

    /// <summary>
    /// Sets the title.
    /// </summary>
    public void SetTitle(string value) {
        mTitle = value;
    }

    /// <summary>
    /// Gets a value indicating whether the message kind differs from the default one.
    /// </summary>
    public bool IsNotDefaultMode() {
        // True for any kind other than McpMessageKind.Default.
        return GetMode() != McpMessageKind.Default;
    }
}
