/*
 * View model for the common settings dialog. It covers auto-updates, tray minimizing and language,
 * and exposes commands for error reports, feedback, resetting all data, restarting and updating.
 * Settings are loaded once from SettingService and then edited in place by the property setters.
 * OnLoaded subscribes to three TriggerService notifications that keep the update version and
 * applied flag current, and it seeds both values from UpdateService. Dependencies are settable
 * properties and must be assigned before first use.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Ixvanix.App.Services;
using Ixvanix.Common;
using Ixvanix.Common.Helpers;
using Ixvanix.Common.Localization;
using Ixvanix.Models.Settings;
using Ixvanix.Requests.Requests;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Extensions.Logging;
using NeatView.Controls;
using NeatView.Misc;
using NeatView.ViewModels;
using Squirrel;
using Views;

internal partial class CommonSettingsViewModel : DialogViewModel<CommonSettingsView>
{
    /// <summary>
    /// Stays null until Settings is first read; after that, the same object is reused.
    /// </summary>
    private SettingsCommon settings;
    private string _newAvailableVersion;
    private bool _isNewVersionApplied;

    #region Dependencies

    public ILogger<CommonSettingsViewModel> Logger { get; set; }
    public IDataCleanUpRequestsService DataCleanUpRequestsService { get; set; }
    public IItemProcessor PopupNotificationService { get; set; }

    #endregion

    /// <summary>
    /// The first read requires SettingService to be assigned already.
    /// </summary>
    public SettingsCommon Settings => settings ??= SettingService.GetSettings<SettingsCommon>();

    public ISettingService SettingService { get; set; }
    public IUpdateService UpdateService { get; set; }
    public ITriggerService TriggerService { get; set; }

    public bool IsNewVersionApplied
    {
        get => _isNewVersionApplied;
        set
        {
            // Skipping equal values avoids raising change notifications that would do nothing.
            if (value == _isNewVersionApplied)
                return;

            _isNewVersionApplied = value;
            RaisePropertyChanged(nameof(IsNewVersionApplied));
        }
    }

    public bool AutoUpdates
    {
        get => Settings.AutoUpdates;
        set
        {
            // This writes into the cached settings object; the setter itself does not save.
            Settings.AutoUpdates = value;
            RaisePropertyChanged(() => AutoUpdates);
        }
    }

    public string NewAvailableVersion
    {
        get => _newAvailableVersion;
        private set
        {
            _newAvailableVersion = value;
            RaisePropertyChanged(() => NewAvailableVersion);
        }
    }

    public bool? MinimizeToTray
    {
        get => Settings.MinimizeToTray;
        set
        {
            Settings.MinimizeToTray = value;
            RaisePropertyChanged(() => MinimizeToTray);
        }
    }

    /// <summary>
    /// Each read of these properties builds a new command instance.
    /// </summary>
    public ICommand SendErrorLogCommand => new RelayCommand(SendErrorLog);
    public ICommand ShowFeedbackDialogCommand => new RelayCommand(ShowFeedbackDialog);
    public ICommand ResetAllDataCommand => new RelayCommand(ResetAllData);

    /// <summary>
    /// The command can run only when a version is pending, no update is running, and none has been
    /// applied yet.
    /// </summary>
    public ICommand UpdateNowCommand =>
        new DelegateCommand(UpdateNow,
            () => !string.IsNullOrEmpty(UpdateService.NewUpdateVersion) && !UpdateService.IsUpdateInProgress &&
                  !UpdateService.IsNewVersionApplied);

    public override object Icon => FlatIcon.Get("HomeIcon");

    public override string Title => Loc.Get("Settings.Common.Title");

    #region Language Settings

    /// <summary>
    /// Being static, the flag outlives this instance for the whole process, and no code here resets
    /// it.
    /// </summary>
    private static bool _isRestartNeededForLanguage;

    /// <summary>
    ///     Returns true if user changed language this session (a restart is needed).
    /// </summary>
    public bool IsRestartNeededForLanguage => _isRestartNeededForLanguage;

    /// <summary>
    ///     Returns available cultures for binding to a language selection combobox.
    /// </summary>
    public global::System.Collections.Generic.IReadOnlyList<LanguageInfo> AvailableLanguages =>
        Loc.Current.AvailableLanguages;

    /// <summary>
    ///     Gets or sets the currently selected language.
    /// </summary>
    public LanguageInfo SelectedLanguage
    {
        get
        {
            // The code is matched ignoring case, so "EN" selects "en". With no match, the first
            // language is returned, or null if the list is empty.
            var langCode = Settings.Language;
            foreach (var lang in AvailableLanguages)
            {
                if (string.Equals(lang.Code, langCode, global::System.StringComparison.OrdinalIgnoreCase))
                    return lang;
            }

            return AvailableLanguages.Count > 0 ? AvailableLanguages[0] : null;
        }
        set
        {
            // Null values and the current code (ignoring case) return early, so they never set the
            // restart flag.
            if (value == null) return;
            if (string.Equals(Settings.Language, value.Code, global::System.StringComparison.OrdinalIgnoreCase))
                return;

            Settings.Language = value.Code;
            // The language is applied to Loc at once, yet a restart is still flagged.
            Loc.Current.SetLanguage(value.Code);

            _isRestartNeededForLanguage = true;
            RaisePropertyChanged(() => SelectedLanguage);
            RaisePropertyChanged(() => IsRestartNeededForLanguage);
        }
    }

    /// <summary>
    ///     Gets a command to restart the application.
    /// </summary>
    public ICommand RestartCommand => new DelegateCommand(RestartApp);

    /// <summary>
    ///     Restarts the application.
    /// </summary>
    private async void RestartApp()
    {
        // The restart is registered first; the shutdown that follows triggers the exit it waits
        // for.
        await UpdateManager.RestartAppWhenExited();
        Application.Current.Shutdown();
    }

    #endregion

    private async void ResetAllData()
    {
        try
        {
            var vm = new TextMessageDialogViewModel(Loc.Get("Settings.Common.ResetAllData.Confirm"),
                MessageBoxButton.YesNo, MessageBoxImage.Question).BuildUp();
            // ConfigureAwait(true) keeps the continuation on the UI thread. This is needed to read
            // the result and to touch Application.Current.
            await Dialog.DialogOverlay.ShowDialog(vm).ConfigureAwait(true);

            // Any result other than Yes, including closing the dialog, leaves everything
            // unchanged.
            if (vm.Result != MessageBoxResult.Yes)
            {
                return;
            }

            // Settings are reset before the restart is registered and the main window view model
            // is closed.
            await DataCleanUpRequestsService.ResetSettings().ConfigureAwait(true);
            await UpdateManager.RestartAppWhenExited();
            (Application.Current.MainWindow?.DataContext as TabbedWindowViewModel)?.Close();
        }
        catch (Exception e)
        {
            // Failures are logged rather than rethrown, since an exception escaping an async void
            // method goes to the synchronization context.
            Logger.LogError(e, "Common settings vm reset all data");
        }
    }

    protected override Task OnLoaded()
    {
        // Each message type maps to one handler, with this instance as the subscriber.
        TriggerService.Subscribe<ValueNotification>(this, OnUpdateCheckCompleted);
        TriggerService.Subscribe<NotificationMessage>(this, UpdateNewVersion);
        TriggerService.Subscribe<EmptyNotification>(this, OnNewUpdateApplied);
        // Current state is read directly, since notifications raised before loading were not
        // received.
        NewAvailableVersion = UpdateService.NewUpdateVersion;
        IsNewVersionApplied = UpdateService.IsNewVersionApplied;
        return base.OnLoaded();
    }

    private void OnUpdateCheckCompleted(ValueNotification message)
    {
        GuiUtils.Invoke(() => UpdateUI(message), true);
    }

    private void OnNewUpdateApplied(EmptyNotification e)
    {
        GuiUtils.Invoke(() =>
        {
            // The message block is hidden through GuiUtils.Invoke, and then the applied flag is
            // re-read from UpdateService.
            Dialog.MessageBlock.Visibility = Visibility.Collapsed;
        }, true);
        IsNewVersionApplied = UpdateService.IsNewVersionApplied;
    }

    private void UpdateNewVersion(NotificationMessage message)
    {
        // The version text shown comes straight from the notification message.
        NewAvailableVersion = message.GetMessage();
    }

    private async void SendErrorLog()
    {
        try
        {
            var vm = new TitledDialogViewModel(new ErrorReportDialogViewModel().BuildUp());
            await Dialog.DialogOverlay.ShowDialog(vm.BuildUp()).ConfigureAwait(true);
        }
        catch (Exception e)
        {
            Logger.LogError("Error showing error log request dialog");
        }
    }

    private async void ShowFeedbackDialog()
    {
        var vm = new TitledDialogViewModel(new RatingViewModel().BuildUp().BuildUp());
        await Dialog.DialogOverlay.ShowDialog(vm.BuildUp()).ConfigureAwait(true);
    }

    private void UpdateNow()
    {
        UpdateService.Update();
        // Requerying makes WPF re-evaluate UpdateNowCommand, whose check depends on update
        // progress.
        CommandManager.InvalidateRequerySuggested();
    }
}
