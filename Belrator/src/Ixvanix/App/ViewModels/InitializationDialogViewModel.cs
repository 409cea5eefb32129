using System;
using System.Threading.Tasks;
using System.Windows;
using Ixvanix.Common;
using Ixvanix.Common.Helpers;
using Ixvanix.Common.Implementation;
using Ixvanix.Common.Localization;
using Ixvanix.App;
using Ixvanix.Models.Settings;
using Ixvanix.Requests;
using Autofac;
using NeatView.Misc;
using NeatView.ViewModels;
using GalaSoft.MvvmLight;
using Views;

namespace Ixvanix.App.ViewModels
{
    /// <summary>
    /// Handles application initialization on first launch and on subsequent launches.
    /// Loads modules, detects language, and shows status updates.
    /// </summary>
    public class InitializationDialogViewModel : DialogViewModel<InitializationDialogView>
    {
        private readonly Func<DialogViewModel> _viewModelFunc;
        private DialogViewModel _viewModel;
        private readonly MainWindowViewModel _mainWindowViewModel;
        private ISettingService _settingsService;
        private bool _stretchSubDialogContent;
        private Action<InitializationDialogView> _initDialogCallback;
        private readonly bool _isMainAppMode;

        /// <summary>
        /// Initializes a new instance of the <see cref="InitializationDialogViewModel"/> class from the main app.
        /// </summary>
        public InitializationDialogViewModel(MainWindowViewModel mainWindowViewModel)
        {
            this._mainWindowViewModel = mainWindowViewModel;
            // Only this constructor sets main-app mode; the factory constructor leaves
            // _mainWindowViewModel null.
            this._isMainAppMode = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InitializationDialogViewModel"/> class with a specific dialog function.
        /// </summary>
        public InitializationDialogViewModel(Func<DialogViewModel> dialogFunc)
        {
            this._viewModelFunc = dialogFunc;
        }

        /// <summary>
        /// Gets or sets the settings service.
        /// </summary>
        public ISettingService SettingsService
        {
            get => this._settingsService;
            set => this._settingsService = value;
        }

        /// <summary>
        /// Gets the dialog title from the inner view model or a default.
        /// </summary>
        public override string Title => this.GetInnerViewModel()?.Title ?? Loc.Get("Dialogs.Initialization.Title");

        /// <summary>
        /// Gets the dialog icon from the inner view model.
        /// </summary>
        public override object Icon => this.GetInnerViewModel()?.Icon;

        private bool CheckForMainAppInit()
        {
            return this._mainWindowViewModel != null;
        }

        /// <summary>
        /// Gets or sets whether to stretch the sub-dialog content to fill the available space.
        /// </summary>
        public bool StretchSubDialogContent
        {
            get => this._stretchSubDialogContent;
            set => this._stretchSubDialogContent = value;
        }

        /// <summary>
        /// Gets or sets the callback invoked when the dialog is initialized.
        /// </summary>
        public Action<InitializationDialogView> InitDialogCallback
        {
            get => this._initDialogCallback;
            set => this._initDialogCallback = value;
        }

        /// <summary>
        /// Gets a value indicating whether launched from the main application.
        /// </summary>
        public bool IsMainAppMode => this._isMainAppMode;

        private DialogViewModel GetInnerViewModel()
        {
            return this._viewModel;
        }

        private void SetInnerViewModel(DialogViewModel value)
        {
            this._viewModel = value;
            // Title and Icon are computed from the inner view model, so both must be raised when
            // it changes.
            this.RaisePropertyChanged(() => this.Title);
            this.RaisePropertyChanged(() => this.Icon);
        }

        /// <summary>
        /// Called when the dialog is loaded. Loads modules and shows initialization status.
        /// </summary>
        protected override async Task OnLoaded()
        {
            try
            {
                // Modules load on a worker thread so the dialog can render in the meantime.
                await Task.Run(this.LoadModules);
            }
            catch (Exception ex)
            {
                // Any failure while loading is shown as an error and then ends the application,
                // because nothing below can run without the services.
                await this.Dialog.SubDialog.ShowDialog(DialogsUtil.ErrorV2(ex, null, "OnLoaded"), false, null, true, false, new Thickness());
                Application.Current.Shutdown();
                return;
            }

            // Not awaited, so OnLoaded returns straight away; exceptions from this task are not
            // observed here.
            _ = this.DetectFirstLaunch();
        }

        private Task LoadModules()
        {
            var modulesList = new[]
            {
                typeof(RequestsServiceModule),
            };

            // Wait blocks this worker thread until the services are ready, which is safe because
            // LoadModules runs inside Task.Run.
            ContainerService.GetContainer().Resolve<IModulesLifetimeService>().InitializeServices().Wait();

            ErrorMessageDialogViewModel.ErrorMessageService = ContainerExtensions.BuildUp(new ErrorMessageService2());

            // BuildUp must come after the services are initialized, because it fills
            // SettingsService, which DetectFirstLaunch uses.
            ContainerExtensions.BuildUp(this);
            return Task.CompletedTask;
        }

        private async Task DetectFirstLaunch()
        {
            // The call is marshalled to the UI thread because the dialog's elements belong to it.
            GuiUtils.Invoke(new Action(this.HideProgressView), true);

            if (this.CheckForMainAppInit())
            {
                this._mainWindowViewModel.InitMainWindow();
                this.Dialog.RootGrid.Opacity = 0.5;
                // The language is read after InitMainWindow; first-launch detection below may
                // change the setting later.
                CefHelper.Initialize(this.SettingsService.GetSettings<SettingsCommon>().Language);
                await this.RunFirstLaunch();
                await this.CloseDialog(true); // close the init dialog
            }
            else
            {
                await this.RunFirstLaunch();
                // The factory is called only after first-launch work, so the inner dialog is built
                // with the final language.
                this.SetInnerViewModel(this._viewModelFunc());
                var request = this.Dialog.SubDialog.ShowDialog(this.GetInnerViewModel(), true, null, true, false, new Thickness());
                await request;
                await this.CloseDialog(true);
            }
        }

        private async Task RunFirstLaunch()
        {
            if (this.CheckForMainAppInit())
            {
                await this.EnsureFirstLaunchSetup();
            }
        }

        private async Task EnsureFirstLaunchSetup()
        {
            // The container is resolved directly here instead of using the injected
            // SettingsService property.
            var settingsService = ContainerService.GetContainer().Resolve<ISettingService>();
            var settings = settingsService.GetSettings<SettingsCommon>();

            try
            {
                // IsInitialized is set only at the end of the try block, so a failure midway makes
                // the setup run again on the next launch.
                if (settings.IsInitialized)
                {
                    return;
                }

                var code = Loc.DetectOsLanguage();
                // A null result leaves the stored language unchanged.
                if (code != null)
                {
                    settings.Language = code;
                    Loc.Current.SetLanguage(code);
                }

                if (!Ixvanix.Common.Misc.OsVersionInfo.IsWindow10OrLater())
                {
                    await this.Dialog.SubDialog.ShowDialog(
                        DialogsUtil.Information(Loc.Get("Dialogs.Initialization.OutdatedWindows")),
                        this.StretchSubDialogContent, null, true, false, new Thickness());
                }

                settings.IsInitialized = true;
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so that startup goes on with the current
                // settings.
                ErrorLogger.LogFatal("FIRST LAUNCH", ex);
            }
        }

        /// <summary>
        /// Invokes the dialog initialization callback, if any.
        /// </summary>
        public void RaiseInitDialogCallback(InitializationDialogView dlg)
        {
            this.InitDialogCallback?.Invoke(dlg);
        }

        private void HideProgressView()
        {
            this.Dialog.ProgressView.Visibility = Visibility.Collapsed;
        }
    }
}
