/*
 * Acts as the view model of the main tabbed window. It stores window size, position and maximized
 * state in the common settings, and it builds the dropdown main menu and the tray menu. It also
 * connects drag-and-drop, custom window messages, global hotkeys and key bindings to note import,
 * locking and full screen. The constructor hooks messages and drag-drop, OnBuiltUp restores the
 * saved window state, and OnMainWindowLoaded builds the menu and shows the initialization dialog.
 * InitMainWindow then runs the startup sequence: unlock, tabs, trigger subscriptions, auto-lock
 * and first-launch dialogs. pendingFilePath carries a requested file across these stages until
 * OpenPendingFileAsync imports it once the vault is usable.
 */
using Ixvanix.App.Models;
using Ixvanix.App.ViewModels.Chrome;
using Ixvanix.Common;
using Ixvanix.Common.Helpers;
using Ixvanix.Common.Implementation;
using Ixvanix.Common.Localization;
using Ixvanix.Common.Misc;
using Ixvanix.Models.Enums;
using Ixvanix.Models.Models;
using Ixvanix.Models.Settings;
using Ixvanix.Requests.Notifications.Encryption;
using Ixvanix.Requests.Requests;
using Autofac;
using GalaSoft.MvvmLight;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NeatView.Controls;
using NeatView.Controls.TabsControl;
using NeatView.Misc;
using NeatView.ViewModels;
using NeatView.Views;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Views;
using MenuItem = NeatView.Misc.MenuItem;

namespace Ixvanix.App.ViewModels;

public partial class MainWindowViewModel : TabbedWindowViewModel, IBuildUpInitialize
{
    #region Private fields

    /// <summary>
    /// Filled lazily by GetSettings, so every geometry property and Window_StateChanged read and
    /// write this one cached object.
    /// </summary>
    private SettingsCommon settingsCommon;
    /// <summary>
    /// Startup options; InitMainWindow reads BadShortcutDetected and LocalPath from it.
    /// </summary>
    private readonly BrowseVerb options;
    private readonly TabbedWindow window;
    /// <summary>
    /// True while LockApp is showing the unlock dialog. A second lock request returns at once, and
    /// ImportBelratorFileAsync parks its file instead of importing.
    /// </summary>
    private bool inLockWindow;
    private bool isFullScreenMode;
    private AutoLockMonitor autoLockService;
    /// <summary>
    /// File waiting to be imported. It is set by the open-file window message, the command-line
    /// LocalPath, or an import attempted while locked. OpenPendingFileAsync reads and clears it.
    /// </summary>
    private string pendingFilePath;
    private ILogger<MainWindowViewModel> logger;
    private ISettingService settingsService;
    private IAppInfoService appInfoService;
    private INoteEncryptionRequestsService noteEncryptionRequestsService;
    private INotesRequestsService notesRequestsService;
    private ITriggerService triggerService;
    private Services.IUpdateService updateService;
    private NotificationCenterViewModel notifications;
    private SettingsPopupChromeVm settingsPopupChromeVm;
    private RadioChromeVm radio;
    /// <summary>
    /// Set while the search dialog is open, so a repeated shortcut or menu click does not stack a
    /// second search dialog.
    /// </summary>
    private bool searchDialogOpen;
    private IChromeNotificationRequestsService chromeNotificationService;
    /// <summary>
    /// Stays null until InitMainMenu runs on window load; UpdateMainMenuItems does nothing before
    /// that.
    /// </summary>
    private DropdownMenuModel mainMenu;
    /// <summary>
    /// Created in InitWindowKeyBindings and disposed in OnMainWindowClosing.
    /// </summary>
    private InputBindingManager inputBindings;

    #endregion

    #region Constructors

    /// <summary>
    /// Message and drag-drop hooks are attached here, before the window loads, so an open-file
    /// request arriving early is stored in pendingFilePath rather than lost.
    /// </summary>
    public MainWindowViewModel(BrowseVerb options, TabbedWindow window)
    {
        this.options = options;
        this.window = window;
        InitStartupMessages(window);
        InitDragDrop(window);
    }

    #endregion
    #region Settings

    /// <summary>
    /// Loads the settings only on the first call and returns the same instance afterwards.
    /// </summary>
    private SettingsCommon GetSettings()
    {
        return settingsCommon ??= SettingsService.GetSettings<SettingsCommon>();
    }

    #endregion

    #region ILogger
    public ILogger<MainWindowViewModel> Logger
    {
        get => logger;
        set => logger = value;
    }
    #endregion

    #region ISettingService
    public ISettingService SettingsService
    {
        get => settingsService;
        set => settingsService = value;
    }
    #endregion

    #region IAppInfoService
    public IAppInfoService AppInfoService
    {
        get => appInfoService;
        set => appInfoService = value;
    }

    public INoteEncryptionRequestsService NoteEncryptionRequestsService
    {
        get => noteEncryptionRequestsService;
        set => noteEncryptionRequestsService = value;
    }

    public INotesRequestsService NotesRequestsService
    {
        get => notesRequestsService;
        set => notesRequestsService = value;
    }
    #endregion

    #region ITriggerService
    public ITriggerService TriggerService
    {
        get => triggerService;
        set => triggerService = value;
    }
    #endregion

    #region IUpdateService
    public Services.IUpdateService UpdateService
    {
        get => updateService;
        set => updateService = value;
    }
    #endregion

    #region Notifications
    public NotificationCenterViewModel Notifications
    {
        get => notifications;
        private set { notifications = value; }
    }
    #endregion

    #region SettingsPopupChromeVm

    public SettingsPopupChromeVm SettingsPopupChromeVm
    {
        get => settingsPopupChromeVm;
        private set => settingsPopupChromeVm = value;
    }

    public RadioChromeVm Radio
    {
        get => radio;
        private set => radio = value;
    }
    #endregion

    #region ICommand

    /// <summary>
    /// Each of these getters builds a new DelegateCommand every time it is read.
    /// </summary>
    public ICommand ShowSettingsCommand => new DelegateCommand(ShowSettings);
    public ICommand ConnectAssistantCommand => new DelegateCommand(ConnectAssistant);
    public ICommand CloseCommand => new DelegateCommand(Close);

    public ICommand AboutCommand => new DelegateCommand(() =>
        Window.SubDialogOverlay.ShowDialog(new AboutDialogViewModel(), false, null, true, false, new Thickness()));

    public ICommand FeedbackCommand => new DelegateCommand(() =>
    {
        var model = new TitledDialogViewModel(new RatingViewModel().BuildUp(false), false);
        Window.SubDialogOverlay.ShowDialog(model, false, null, true, false, new Thickness());
    });

    /// <summary>
    /// The flag is set before the await and cleared in finally, so it resets even if showing the
    /// dialog throws.
    /// </summary>
    public ICommand SearchCommand => new DelegateCommand(async () =>
    {
        if (searchDialogOpen)
        {
            return;
        }

        SubDialogOverlay subDialogOverlay = GetDialogsOverlay();
        searchDialogOpen = true;
        try
        {
            await subDialogOverlay.ShowDialog(DialogsUtil.AsTitleDialog(new SearchNotesViewModel().BuildUp(false), true), false, null, true, false, new Thickness());
        }
        finally
        {
            searchDialogOpen = false;
        }
    });

    /// <summary>
    /// The URL comes in as the command parameter and is handed to the shell, which opens it with
    /// the system's default handler.
    /// </summary>
    public ICommand OpenAppWebPageCommand => new DelegateCommand<string>(url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));
    public ICommand ToggleFullScreenCommand => new DelegateCommand(() => ToggleFullScreen());

    public ICommand ImportCommand => new DelegateCommand(OpenImportDialog);

    /// <summary>
    /// The command parameter is the file path; the import starts without being awaited.
    /// </summary>
    public ICommand OpenBelratorFileCommand => new DelegateCommand<string>(filePath => OpenBelratorFileFromCli(filePath));

    #endregion

    #region CustomChromeWindow

    /// <summary>
    /// Commands for the tray menu, built fresh each time the tray menu is created.
    /// </summary>
    private ICommand ShowWindowCommand()
    {
        return new DelegateCommand(ShowWindow);
    }

    private ICommand CloseWindowCommand()
    {
        return new DelegateCommand(() => Close());
    }

    public ICommand ShowNotesCommand => new DelegateCommand(ShowNotes);

    public IChromeNotificationRequestsService ChromeNotificationService
    {
        get => chromeNotificationService;
        set => chromeNotificationService = value;
    }
    public override string AppName => "BELRATOR";

    /// <summary>
    /// Window and tray icons are loaded from an embedded resource through a pack URI.
    /// </summary>
    public override BitmapFrame Icon => BitmapFrame.Create(new Uri("pack://application:,,,/Belrator;component/Resources/logo.ico"));

    public override ImageSource TrayIcon => new BitmapImage(new Uri("pack://application:,,,/Belrator;component/Resources/logo.ico"));

    /// <summary>
    /// The getter calls CreateTrayContextMenu, so every read returns a new menu instance.
    /// </summary>
    public override ContextMenu TrayContextMenu => CreateTrayContextMenu();

    private ContextMenu CreateTrayContextMenu()
    {
        return new ContextMenu()
        {
            Items =
            {
                MenuItemFactory.Create(Loc.Get("MainWindow.TrayMenu.Open"), ShowWindowCommand()),
                MenuItemFactory.Create(Loc.Get("MainWindow.TrayMenu.Quit"), CloseWindowCommand())
            }
        };
    }

    public override BitmapImage Logo => new BitmapImage(new Uri("pack://application:,,,/Belrator;component/Resources/logo-vertical-white.png"));
    /// <summary>
    /// When no width is stored, 800 is used. On a first launch with nothing saved, the window
    /// therefore comes up at 800 by 500 at position 0,0.
    /// </summary>
    public override double Width
    {
        get => GetSettings().MainWindowWidth ?? 800;
        set => GetSettings().MainWindowWidth = value;
    }

    public override double Height
    {
        get => GetSettings().MainWindowHeight ?? 500;
        set => GetSettings().MainWindowHeight = value;
    }

    public override double Top
    {
        get => GetSettings().MainWindowTop ?? 0;
        set => GetSettings().MainWindowTop = value;
    }

    public override double Left
    {
        get => GetSettings().MainWindowLeft ?? 0;
        set => GetSettings().MainWindowLeft = value;
    }

    /// <summary>
    /// Falls back to true when nothing is stored. OnBuiltUp treats that missing value separately
    /// and centres the window instead.
    /// </summary>
    public override bool IsMaximized
    {
        get => GetSettings().MainWindowIsMaximized ?? true;
        set => GetSettings().MainWindowIsMaximized = value;
    }

    public override bool CloseToTray
    {
        get => GetSettings().MinimizeToTray ?? false;
        set => GetSettings().MinimizeToTray = value;
    }

    /// <summary>
    /// Always yields an empty list and ignores writes, because the real menu is the
    /// DropdownMainMenu set up in InitMainMenu.
    /// </summary>
    public override IEnumerable MainMenuItems
    {
        get => Array.Empty<MenuItem>();
        set { }
    }
    #endregion

    #region Overrides

    /// <summary>
    /// The menu is built before the initialization dialog, so mainMenu exists when InitMainWindow
    /// calls UpdateMainMenuItems. The dialog gets this view model, and when it closes,
    /// OnInitializationDialogClosed receives the overlay.
    /// </summary>
    protected override void OnMainWindowLoaded(RoutedEventArgs obj)
    {
        InitMainMenu();
        var dialogs = SubDialogOverlay.GetDialogsOverlay().Create();
        var dialog = new InitializationDialogViewModel(this);
        dialog.Closed += (_, _) => OnInitializationDialogClosed(dialogs);

        dialogs?.ShowStaticDialog(dialog, true, null);
    }

    /// <summary>
    /// Runs the startup sequence in order. The unlock dialog is awaited before the notes page
    /// opens, so notes are not shown while encrypted notes are locked. Chrome buttons are added
    /// only after unlock. Any exception stops the remaining steps and is only logged.
    /// </summary>
    public async Task InitMainWindow()
    {
        try
        {
            Notifications = new NotificationCenterViewModel().BuildUp(false);
            // The tab control is registered with the tab manager before any tab is opened through
            // it.
            TabsControlManager.Instance.SetControl(TabControl);
            UpdateMainMenuItems();
            TabsControlManager.Instance.NewTabClicked += OnNewTabClicked;
            var encryptionSettings = SettingsService.GetSettings<SettingsEncryption>();
            // Runs before the unlock dialog, so a warning about an unfinished encryption change is
            // queued first.
            RecoverInterruptedEncryptionOperation(encryptionSettings);
            if (encryptionSettings.IsEnabled)
            {
                var lockModel = new UnlockNotesViewModel().BuildUp(false);
                await GetDialogsOverlay().ShowDialog(lockModel, true, null, true, false, new Thickness());
            }

            InitChromeContent();
            TabsControlManager.Instance.Open(new NotesPageViewModel().BuildUp(false), null, true);
            AppSkin.Current.SkinChanged += App_OnSkinChanged;

            // Each subscription is tied to this instance, which OnMainWindowClosed later uses to
            // remove them all at once.
            await TriggerService.Subscribe<SettingsChangedTrigger>(this, OnSettingsTabRequested);
            await TriggerService.Subscribe<TypeNotification>(this, OnTabRequested);
            await TriggerService.Subscribe<AppNotification>(this, LockApp);

            InitWindowMessagingService();
            InitWindowHotkeys();
            InitWindowKeyBindings();
            // The monitor calls FireAutoLockTriggerAsync, which pushes the AppNotification
            // subscribed above. An idle timeout therefore ends in LockApp.
            autoLockService = new AutoLockMonitor(SettingsService, NoteEncryptionRequestsService, FireAutoLockTriggerAsync, Logger);
            autoLockService.Start();
            if (options.BadShortcutDetected)
            {
                ChromeNotificationService.Add(ChromeNotificationType.Warning,
                    Loc.Get("MainWindow.Notification.ShortcutOutdated.Title"),
                    Loc.Get("MainWindow.Notification.ShortcutOutdated.Body"));
            }

            // Runs after the chrome content and tabs exist.
            ApplyProMode();

            if (Global.IsFirstLaunch)
            {
                var model = new FirstLaunchDialog().BuildUp(false);
                await GetDialogsOverlay().ShowDialog(DialogsUtil.AsTitleDialog(model, false), false, null, true, false, new Thickness());
                // Encryption setup is offered only when the user chose it in the first-launch
                // dialog.
                if (model.SetupEncryption)
                {
                    var encrModel = new SetEncryptionViewModel().BuildUp(false);
                    await GetDialogsOverlay().ShowDialog(DialogsUtil.AsTitleDialog(encrModel, false), false, null, true, false, new Thickness());
                }
            }

            await ShowUpdateDetailsAsync();

            // A path that already arrived by window message wins over the command-line LocalPath.
            if (pendingFilePath == null)
            {
                pendingFilePath = PathHelper.NormalizePath(options.LocalPath);
            }

            // Called last, so the file opens only after the unlock and first-launch dialogs have
            // been dealt with.
            await OpenPendingFileAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Main window view model load");
        }
    }

    #region Encryption

    /// <summary>
    /// Null until the auto-lock monitor has been created in InitMainWindow.
    /// </summary>
    public DateTime? AutoLockLastInputUtc => autoLockService?.GetLastInputUtc();

    /// <summary>
    /// Async void because it is a trigger handler; the hotkey handler also calls it with null, and
    /// the argument is never read. It returns at once if already locking or if encryption is off.
    /// Otherwise it clears the chrome buttons, pushes AppLocked, waits for the modal unlock dialog,
    /// restores the chrome, and finally opens any file parked during the lock.
    /// </summary>
    private async void LockApp(AppNotification _)
    {
        if (inLockWindow || !SettingsService.GetSettings<SettingsEncryption>().IsEnabled)
        {
            return;
        }

        // The chrome buttons are removed while locked. InitChromeContent adds them back
        // afterwards, so they are not duplicated.
        GuiUtils.Invoke(ClearChromeButtons, true);
        inLockWindow = true;
        await TriggerService.Push<AppLocked>(new AppLocked());
        var lockModel = new UnlockNotesViewModel().BuildUp(false);
        await GetDialogsOverlay().ShowDialog(lockModel, true, null, true, false, new Thickness());
        InitChromeContent();
        inLockWindow = false;
        await OpenPendingFileAsync();
    }
    #endregion

    /// <summary>
    /// Unsubscribes triggers, removes the discovery entry, and disposes the message window,
    /// ignoring any error from that step. It then shuts the browser engine down with a 10-second
    /// limit. The finally block exits the process with code 0 whether or not the shutdown
    /// succeeded.
    /// </summary>
    protected override void OnMainWindowClosed()
    {
        TriggerService.UnsubscribeFromAll(this);
        McpBridgeHelper.RemoveDiscovery();
        try
        {
            ((CustomChromeWindow)Window)?.MsgWnd?.Dispose();
        }
        catch
        {
        }

        try
        {
            CefHelper.TryShutdown(TimeSpan.FromSeconds(10));
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Main window view model closed");
        }
        finally
        {
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// Releases the key bindings and global hotkeys, then finalizes the module services. A failure
    /// there is logged and does not cancel the close.
    /// </summary>
    protected override void OnMainWindowClosing(CancelEventArgs e)
    {
        inputBindings?.Dispose();
        HotkeyManager.Shutdown();
        try
        {
            ContainerService.GetContainer().Resolve<IModulesLifetimeService>().FinalizeServices();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Main vew model closing");
        }
    }

    /// <summary>
    /// Menu labels come from Loc.Get, so the menu is rebuilt to pick up the new language.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        UpdateMainMenuItems();
    }

    #endregion

    #region Commands

    /// <summary>
    /// Pushes the assistant settings type through the trigger service, which ends in OnTabRequested
    /// opening that tab.
    /// </summary>
    private void ConnectAssistant()
    {
        TriggerPushHelpers.PushType(TriggerService, typeof(McpSettingsViewModel));
    }

    #endregion

    #region Triggers

    /// <summary>
    /// Opens the settings tab, or selects it if already open. It waits for the tab to load before
    /// selecting the sub-tab named by the trigger, so the selection has tabs to act on.
    /// </summary>
    private async void OnSettingsTabRequested(SettingsChangedTrigger trigger)
    {
        if (OpenTab(typeof(SettingsPageDialogViewModel)) is SettingsPageDialogViewModel settingsDialog)
        {
            await settingsDialog.WaitUntilLoaded();
            settingsDialog.SelectTabOfType(trigger.GetTabType());
        }
    }

    private void OnTabRequested(TypeNotification args)
    {
        OpenTab(args.GetTargetType());
    }

    /// <summary>
    /// Callback handed to AutoLockMonitor. The pushed AppNotification reaches LockApp through its
    /// subscription.
    /// </summary>
    private Task FireAutoLockTriggerAsync()
    {
        return TriggerService.Push<AppNotification>(new AppNotification());
    }

    #endregion

    #region Methods

    /// <summary>
    /// The settings popup view model is recreated on every call, but Radio is created only once and
    /// survives lock cycles. A new AdditionalChromeContent is added each time, which is why LockApp
    /// clears the container first.
    /// </summary>
    private void InitChromeContent()
    {
        SettingsPopupChromeVm = new SettingsPopupChromeVm().BuildUp(false);
        if (Radio == null)
        {
            Radio = new RadioChromeVm().BuildUp(false);
        }

        ((CustomChromeWindow)Window).AdditionalButtonsContainer.Children.Add(new AdditionalChromeContent(this));
    }

    /// <summary>
    /// Returns early only when there is no pending salt, no pending canary, and PendingRemoval
    /// equals false. Otherwise it logs which markers are present and shows a warning; it does not
    /// repair anything itself.
    /// </summary>
    private void RecoverInterruptedEncryptionOperation(SettingsEncryption settings)
    {
        var hasPendingSalt = !string.IsNullOrEmpty(settings.PendingSalt);
        var hasPendingCanary = !string.IsNullOrEmpty(settings.PendingKeyCanary);
        if (!hasPendingSalt && !hasPendingCanary && settings.PendingRemoval == false)
        {
            return;
        }

        Logger.LogWarning("Interrupted encryption operation detected. PendingSalt={HasPendingSalt}, PendingKeyCanary={HasPendingCanary}, PendingRemoval={PendingRemoval}",
            hasPendingSalt, hasPendingCanary, settings.PendingRemoval);
        ChromeNotificationService.Add(ChromeNotificationType.Warning,
            Loc.Get("MainWindow.Notification.EncryptionRecovery.Title"),
            Loc.Get("MainWindow.Notification.EncryptionRecovery.Body"));
    }

    /// <summary>
    /// Registers the two custom message names on the window's message window. A failure is logged
    /// as fatal, but construction continues without message handling.
    /// </summary>
    private void InitStartupMessages(TabbedWindow window)
    {
        try
        {
            ((CustomChromeWindow)window).MsgWnd.RegisterCustomMessages("WND_IXVANIX_OPEN", "WND_BELRATOR_OPEN_FILE");
            ((CustomChromeWindow)window).MsgWnd.CustomMessage += MessagingService_CustomMessage;
        }
        catch (Exception ex)
        {
            ErrorLogger.LogFatal("Startup open handler", ex);
        }
    }

    /// <summary>
    /// Preview (tunnelling) events run before child controls see the drag, so Belrator files can be
    /// claimed at window level.
    /// </summary>
    private void InitDragDrop(TabbedWindow window)
    {
        window.AllowDrop = true;
        window.PreviewDragEnter += OnPreviewDrag;
        window.PreviewDragOver += OnPreviewDrag;
        window.PreviewDragLeave += OnPreviewDrag;
        window.PreviewDrop += OnPreviewDrop;
    }

    /// <summary>
    /// Returns null when the drag carries no file list.
    /// </summary>
    private static string GetDroppedBelratorFile(DragEventArgs e)
    {
        var files = e.Data.GetDataPresent(DataFormats.FileDrop) ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;
        if (files == null)
        {
            return null;
        }

        // Only the first dropped path that passes IsBelratorFile is used. Any other dropped files are
        // ignored, and null means no importable file was dropped.
        return files.Select(PathHelper.NormalizePath).FirstOrDefault(IsBelratorFile);
    }

    /// <summary>
    /// Walks up from the drag's source element. It uses the visual parent for visuals and the
    /// logical parent otherwise, so non-visual content elements do not end the walk early.
    /// </summary>
    private static bool IsOverBrowser(DragEventArgs e)
    {
        var current = e.OriginalSource as DependencyObject;
        while (current != null)
        {
            if (current is BrowserContainer)
            {
                return true;
            }

            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
        }

        return false;
    }

    /// <summary>
    /// Offers Copy for a Belrator file. Over the embedded browser, any other drag is left
    /// untouched; everywhere else it is refused with None and marked handled.
    /// </summary>
    private void OnPreviewDrag(object sender, DragEventArgs e)
    {
        if (GetDroppedBelratorFile(e) != null)
        {
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            // Over the embedded browser, a drag without a Belrator file is left unhandled so the
            // browser can process it itself. Everywhere else it is refused.
            if (IsOverBrowser(e))
            {
                return;
            }

            e.Effects = DragDropEffects.None;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Nothing happens when no Belrator file is among the dropped items.
    /// </summary>
    private void OnPreviewDrop(object sender, DragEventArgs e)
    {
        var filePath = GetDroppedBelratorFile(e);
        if (filePath == null)
        {
            return;
        }

        // Marked handled only for Belrator files. Other drops continue to the controls underneath.
        e.Handled = true;
        // BeginInvoke defers the open until the drop event has returned, so import dialogs do not
        // appear inside the drag-and-drop callback.
        window.Dispatcher.BeginInvoke(new Action(() => OpenDroppedFile(filePath)));
    }

    /// <summary>
    /// Active only until InitWindowMessagingService swaps handlers. An open-file message here just
    /// stores the path, and InitMainWindow later imports it through OpenPendingFileAsync.
    /// </summary>
    private void MessagingService_CustomMessage(object sender, CustomMessageArgs args)
    {
        if (args.MessageId == "WND_IXVANIX_OPEN")
        {
            GuiUtils.Invoke(ShowWindow, true);
        }

        if (args.MessageId == "WND_BELRATOR_OPEN_FILE" && !string.IsNullOrEmpty(args.Parameter))
        {
            pendingFilePath = args.Parameter;
            GuiUtils.Invoke(ShowWindow, true);
        }
    }

    /// <summary>
    /// After startup, the early handler is detached and OnInstanceCustomMessage takes over. Later
    /// messages then act immediately instead of only storing a path.
    /// </summary>
    private void InitWindowMessagingService()
    {
        WindowProcUtil.RegisterCustomMessages("WND_IXVANIX_OPEN", "WND_BELRATOR_OPEN_FILE");
        if (Application.Current.MainWindow is CustomChromeWindow window)
        {
            window.MsgWnd.CustomMessage -= MessagingService_CustomMessage;
            window.MsgWnd.CustomMessage += OnInstanceCustomMessage;
        }
    }

    /// <summary>
    /// Does nothing without a main window. Bindings are looked up by action name, and Escape
    /// handling for full screen is attached separately through KeyDown.
    /// </summary>
    private void InitWindowKeyBindings()
    {
        var mainWindow = Application.Current.MainWindow;
        if (mainWindow == null)
        {
            return;
        }

        inputBindings = new InputBindingManager(mainWindow)
            .Bind("Nav.GlobalSearch", SearchCommand, null)
            .Bind("Nav.OpenSettings", ShowSettingsCommand, null)
            .Bind("Window.FullScreen", ToggleFullScreenCommand, null);
        inputBindings.ApplyBindings();
        mainWindow.KeyDown += MainWindow_KeyDown;
        TabbedWindowFocusHelper.HookFocusHandlers(window);
    }

    /// <summary>
    /// The setter ignores unchanged values. On a real change it raises PropertyChanged and rebuilds
    /// the menu, so the full-screen item flips its label and icon.
    /// </summary>
    public bool IsFullScreenMode
    {
        get => isFullScreenMode;
        private set
        {
            if (value == isFullScreenMode)
            {
                return;
            }

            isFullScreenMode = value;
            RaisePropertyChanged(() => IsFullScreenMode);
            UpdateMainMenuItems();
        }
    }

    /// <summary>
    /// Entering full screen is refused while a dialog is open; leaving is always allowed. The new
    /// state is also pushed to the window's dependency property, which the window uses to change
    /// its layout.
    /// </summary>
    private void ToggleFullScreen(bool enable)
    {
        if (enable && TabbedWindowFocusHelper.HasOpenDialog(window))
        {
            return;
        }

        IsFullScreenMode = enable;
        if (Application.Current.MainWindow is CustomChromeWindow chromeWindow)
        {
            chromeWindow.SetValue(CustomChromeWindow.IsFullScreenModeProperty, enable);
        }
    }

    /// <summary>
    /// Handles Escape only in full-screen mode with no dialog open. Otherwise the key is left
    /// unhandled, so an open dialog can still receive it.
    /// </summary>
    private void MainWindow_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || !IsFullScreenMode)
        {
            return;
        }

        if (TabbedWindowFocusHelper.HasOpenDialog(window))
        {
            return;
        }

        ToggleFullScreen(false);
        e.Handled = true;
    }

    /// <summary>
    /// Does nothing if the main window has no message window. Both global hotkeys are read from the
    /// common settings and registered under the action IDs that MsgWnd_HotkeyAction checks.
    /// </summary>
    private void InitWindowHotkeys()
    {
        var msgWnd = (Application.Current.MainWindow as CustomChromeWindow)?.MsgWnd;
        if (msgWnd == null)
        {
            return;
        }

        HotkeyManager.Initialize(msgWnd);
        msgWnd.HotkeyAction += MsgWnd_HotkeyAction;
        var settings = SettingsService.GetSettings<SettingsCommon>();
        HotkeyManager.RegisterHotKey("OpenApp", settings.GlobalOpenHotKey);
        HotkeyManager.RegisterHotKey("LockNotes", settings.LockNotesHotKey);
    }

    /// <summary>
    /// OpenApp shows the window; LockNotes runs the same lock path as auto-lock.
    /// </summary>
    private void MsgWnd_HotkeyAction(object sender, HotkeyActionArgs args)
    {
        if (args.ActionId == "OpenApp")
        {
            ShowWindow();
            return;
        }

        if (args.ActionId == "LockNotes")
        {
            LockApp(null);
        }
    }

    /// <summary>
    /// Both messages are marshalled to the UI thread, and each one receives the window's data
    /// context.
    /// </summary>
    private void OnInstanceCustomMessage(object sender, CustomMessageArgs args)
    {
        var tabbedViewModel = Window.DataContext as TabbedWindowViewModel;
        if (args.MessageId == "WND_IXVANIX_OPEN")
        {
            GuiUtils.Invoke(() => ShowFromMessage(tabbedViewModel), true);
        }

        if (args.MessageId == "WND_BELRATOR_OPEN_FILE" && !string.IsNullOrEmpty(args.Parameter))
        {
            GuiUtils.Invoke(() => OpenFileFromMessage(tabbedViewModel, args), true);
        }
    }

    /// <summary>
    /// The logo is decoded at 64 pixels wide and frozen, which makes it read-only and shareable
    /// across threads.
    /// </summary>
    private void InitMainMenu()
    {
        var logo = new BitmapImage();
        logo.BeginInit();
        logo.UriSource = new Uri("pack://application:,,,/Belrator;component/Resources/logo.png");
        logo.DecodePixelWidth = 64;
        logo.EndInit();
        logo.Freeze();
        mainMenu = new DropdownMenuModel
        {
            AppName = "Belrator",
            AppIcon = logo,
            HomeCommand = ShowNotesCommand,
            ShowTabs = true
        };
        Window.SetMainMenu(new DropdownMainMenu { Model = mainMenu });
    }

    /// <summary>
    /// Rebuilds both item lists from scratch. It is called after startup, on a language change and
    /// on each full-screen toggle.
    /// </summary>
    private void UpdateMainMenuItems()
    {
        if (mainMenu == null)
        {
            return;
        }

        var primaryItems = new List<MenuItem>
        {
            MenuItemFactory.Create(Loc.Get("MainWindow.Menu.Notes"), ShowNotesCommand, FlatIcon.Get("NotesOutlineIcon")),
            MenuItemFactory.Create(Loc.Get("MainWindow.Menu.Import"), ImportCommand, FlatIcon.Get("FileImportOutlineIcon")),
            MenuItemFactory.Create(Loc.Get("Mcp.Connect.Title"), ConnectAssistantCommand, FlatIcon.Get("AssistantOutlineIcon")),
            MenuItemFactory.Create(Loc.Get(IsFullScreenMode ? "MainWindow.Menu.ExitFullScreen" : "MainWindow.Menu.FullScreen"), ToggleFullScreenCommand,
                FlatIcon.Get(IsFullScreenMode ? "ExitFullScreenOutlineIcon" : "FullScreenOutlineIcon"))
        };

        var moreApps = MenuItemFactory.Create(Loc.Get("MainWindow.Menu.MoreApps"), null, FlatIcon.Get("WindowsIcon"));
        // Each entry passes its web address as the parameter of OpenAppWebPageCommand.
        moreApps.Items.Add(MenuItemFactory.Create("FTPie", OpenAppWebPageCommand, GetAppIcon("ftpie"), "https://app-one.example?referrer=belrator"));
        moreApps.Items.Add(MenuItemFactory.Create("BackupKit", OpenAppWebPageCommand, GetAppIcon("backupkit"), "https://app-two.example?referrer=belrator"));
        moreApps.Items.Add(MenuItemFactory.Create("RSSly", OpenAppWebPageCommand, GetAppIcon("rssly"), "https://app-three.example?referrer=belrator"));
        moreApps.Items.Add(MenuItemFactory.Create("TabChart", OpenAppWebPageCommand, GetAppIcon("tabchart"), "https://app-four.example?referrer=belrator"));
        moreApps.IsHighlightedItem = true;
        primaryItems.Add(moreApps);

        var secondaryItems = new List<MenuItem>
        {
            MenuItemFactory.Create(Loc.Get("MainWindow.Menu.Settings"), ShowSettingsCommand, FlatIcon.Get("SettingsOutlineIcon")),
            MenuItemFactory.Create(Loc.Get("MainWindow.Menu.Feedback"), FeedbackCommand, FlatIcon.Get("FeedbackOutlineIcon")),
            MenuItemFactory.Create(Loc.Get("MainWindow.Menu.About"), AboutCommand, FlatIcon.Get("AboutOutlineIcon")),
            MenuItemFactory.Create(Loc.Get("MainWindow.TrayMenu.Quit"), CloseCommand, FlatIcon.Get("QuitIcon"))
        };

        mainMenu.PrimaryItems = primaryItems;
        mainMenu.SecondaryItems = secondaryItems;
    }

    #region Helpers

    /// <summary>
    /// Builds a fresh Image for each menu item, since one visual element cannot sit in two places.
    /// </summary>
    private Image GetAppIcon(string appName)
    {
        return new Image
        {
            Source = new BitmapImage(new Uri($"pack://application:,,,/Belrator;component/Resources/images/apps/{appName}.png"))
        };
    }

    /// <summary>
    /// Returns null when the main window is not a TabbedWindow.
    /// </summary>
    private SubDialogOverlay GetDialogsOverlay()
    {
        return (Application.Current.MainWindow as TabbedWindow)?.SubDialogOverlay;
    }

    #endregion

    #region Tabs

    /// <summary>
    /// If a tab of this type is open, it is selected and returned. Otherwise an instance is created
    /// with the type's parameterless constructor, built up and opened. On an exception, or when the
    /// result is not a DialogViewModel, it returns null.
    /// </summary>
    private DialogViewModel OpenTab(Type tabType)
    {
        try
        {
            if (TabsControlManager.Instance.IsOpen(tabType))
            {
                return TabsControlManager.Instance.Select(tabType) as DialogViewModel;
            }

            var tab = Activator.CreateInstance(tabType).BuildUp(false) as DialogViewModel;
            TabsControlManager.Instance.Open(tab, null, true);
            return tab;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Main view model open tab");
        }

        return null;
    }

    #endregion

    #endregion

    /// <summary>
    /// A saved true maximizes the window. A missing value, meaning nothing has been saved yet,
    /// centres it. A saved false keeps the stored Top and Left. The StateChanged hook then persists
    /// every later change.
    /// </summary>
    public void OnBuiltUp()
    {
        if (GetSettings().MainWindowIsMaximized.GetValueOrDefault())
        {
            window.WindowState = WindowState.Maximized;
        }
        else if (!GetSettings().MainWindowIsMaximized.HasValue)
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        window.StateChanged += Window_StateChanged;
    }

    #region Commands

    private void ShowSettings()
    {
        OpenTab(typeof(SettingsPageDialogViewModel));
    }

    /// <summary>
    /// Parameterless form used by the command; it flips the current state.
    /// </summary>
    private void ToggleFullScreen()
    {
        ToggleFullScreen(!IsFullScreenMode);
    }

    private void ShowNotes()
    {
        OpenTab(typeof(NotesPageViewModel));
    }

    /// <summary>
    /// Copies the active skin into the cached common settings.
    /// </summary>
    private void App_OnSkinChanged(object sender, EventArgs e)
    {
        settingsCommon.Skin = AppSkin.Current.Skin;
    }

    #endregion

    private void ClearChromeButtons()
    {
        ((CustomChromeWindow)Window).AdditionalButtonsContainer.Children.Clear();
    }

    /// <summary>
    /// ShowDialog returns a nullable bool, so only an explicit true starts the import; cancelling
    /// does nothing.
    /// </summary>
    private void OpenImportDialog()
    {
        OpenFileDialog openFileDialog = new OpenFileDialog
        {
            Title = Loc.Get("Dialogs.ImportNotes.FileDialog.Title"),
            Filter = Loc.Get("Dialogs.Notes.FileDialog.BelratorFilter")
        };

        if (openFileDialog.ShowDialog() == true)
        {
            // Fire and forget. ImportBelratorFileAsync reports its own errors through dialogs.
            _ = ImportBelratorFileAsync(openFileDialog.FileName);
        }
    }

    private void OpenBelratorFileFromCli(string filePath)
    {
        _ = ImportBelratorFileAsync(filePath);
    }

    /// <summary>
    /// Parks the file when locked. Otherwise it checks for encryption and asks for a password when
    /// needed; a null password means the user cancelled. It loads a preview unless the password
    /// dialog already supplied the notes. Errors and empty files each show a warning. One note
    /// opens directly in a notes page, and several notes open the import dialog over the notes tab.
    /// </summary>
    internal async Task ImportBelratorFileAsync(string filePath)
    {
        // The window is brought forward first, so it becomes visible even when the file is only
        // parked.
        ShowWindow();
        // While locked, the path is stored for LockApp or startup to retry after unlock.
        if (inLockWindow || (SettingsService.GetSettings<SettingsEncryption>().IsEnabled && !await NoteEncryptionRequestsService.IsVaultUnlocked()))
        {
            pendingFilePath = filePath;
            return;
        }

        string password = null;
        List<NoteExportItem> notes = null;
        bool isEncrypted;
        try
        {
            isEncrypted = await NotesRequestsService.IsExportEncrypted(filePath);
            if (isEncrypted)
            {
                var passwordDialog = new ImportPasswordDialogViewModel(filePath).BuildUp(false);
                await Window.SubDialogOverlay.ShowDialog(DialogsUtil.AsTitleDialog(passwordDialog, false), false, null, true, false, new Thickness());
                if (passwordDialog.Password == null)
                {
                    return;
                }

                password = passwordDialog.Password;
                notes = passwordDialog.Notes;
            }

            // Notes already read by the password dialog are reused instead of being read again.
            if (notes == null)
            {
                notes = await NotesRequestsService.GetExportPreview(filePath, password);
            }
        }
        catch (Exception ex)
        {
            await Window.SubDialogOverlay.ShowDialog(DialogsUtil.Warning(ImportNotesViewModel.GetImportErrorMessage(ex), null), false, null, true, false, new Thickness());
            return;
        }

        if (notes.Count == 0)
        {
            await Window.SubDialogOverlay.ShowDialog(DialogsUtil.Warning(Loc.Get("Dialogs.ImportNotes.Error.Empty"), null), false, null, true, false, new Thickness());
            return;
        }

        // Example: a file with exactly one note skips the import dialog and opens that note
        // directly.
        if (notes.Count == 1)
        {
            TabsControlManager.Instance.Open(new NotesPageViewModel(notes[0], isEncrypted).BuildUp(false), null, true);
            return;
        }

        OpenTab(typeof(NotesPageViewModel));
        // The import dialog is not awaited, so this method finishes while the dialog stays open.
        _ = Window.SubDialogOverlay.ShowDialog(DialogsUtil.AsTitleDialog(new ImportNotesViewModel(filePath, password, notes, isEncrypted).BuildUp(false), true), false, null, true, false, new Thickness());
    }

    private async Task OpenPendingFileAsync()
    {
        // Read and clear the pending path before importing. If the vault is still locked,
        // ImportBelratorFileAsync parks the path again instead of repeating the same one.
        var filePath = pendingFilePath;
        pendingFilePath = null;
        if (string.IsNullOrEmpty(filePath))
        {
            return;
        }

        await ImportBelratorFileAsync(filePath);
    }

    /// <summary>
    /// Stores whether the window is maximized; OnBuiltUp reads this value on the next launch.
    /// </summary>
    private void Window_StateChanged(object sender, EventArgs e)
    {
        GetSettings().MainWindowIsMaximized = window.WindowState == WindowState.Maximized;
    }
}
