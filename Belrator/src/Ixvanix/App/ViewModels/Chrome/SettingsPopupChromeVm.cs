using Ixvanix.Common;
using Ixvanix.Common.Helpers;
using Ixvanix.Common.Localization;
using GalaSoft.MvvmLight;
using NeatView.Controls;
using NeatView.Misc;
using NeatView.Views;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System;
using System.Windows.Media;
using Microsoft.Win32;
using Views;

namespace Ixvanix.App.ViewModels.Chrome
{
    /// <summary>
    /// Popup view model for the window chrome. The popup element is created lazily on the first
    /// IsOpen change and is hosted in the shared popup overlay, not in a window of its own.
    /// </summary>
    public class SettingsPopupChromeVm : ViewModelBase, IBuildUpInitialize
    {
        #region Fields

        private bool _isOpen = false;
        private SettingsChromePopup _window;
        /// <summary>
        /// Promoted apps we show in the MOA section. Built from a static list on first use.
        /// </summary>
        private List<AppTile> _promotedApps;
        /// <summary>Random app currently shown in the MOA section.</summary>
        private AppTile _currentApp;
        private ITriggerService _triggerService;
        private ISettingService _settingsService;
        private string _appName;
        private bool _isEncryptionEnabled;
        /// <summary>Random generator for picking a fresh MOA app each time the popup opens.</summary>
        private static readonly System.Random _rng = new System.Random();

        #endregion

        #region Properties

        /// <summary>Gets or sets the trigger service for pushing UI triggers.</summary>
        public ITriggerService TriggerService
        {
            get => _triggerService;
            set => _triggerService = value;
        }

        /// <summary>Gets or sets the settings service for reading and modifying user settings.</summary>
        public ISettingService SettingsService
        {
            get => _settingsService;
            set => _settingsService = value;
        }

        /// <summary>Gets or sets whether the settings popup is open.</summary>
        public bool IsOpen
        {
            get => this._isOpen;
            set
            {
                // The early return keeps a repeated assignment from re-running the overlay work
                // and raising PropertyChanged again, which matters because several commands set
                // IsOpen to false.
                if (value == this._isOpen)
                {
                    return;
                }

                this._isOpen = value;
                this.RaisePropertyChanged("IsOpen");
                // This runs after the field changes, so UpdateWindowVisibility reads the new
                // state.
                this.UpdateWindowVisibility();
            }
        }

        /// <summary>Gets or sets whether the app is using dark mode.</summary>
        public bool IsDarkMode
        {
            get => AppSkin.Current.IsDark;
            set
            {
                // The getter reads AppSkin directly, so the skin is the only store for this state;
                // both mode properties are raised so that the bound toggles stay opposite.
                AppSkin.Current.ChangeSkin(value ? "Dark" : "Light");
                this.RaisePropertyChanged("IsDarkMode");
                this.RaisePropertyChanged(() => this.IsLightMode);
                // ChangeMode reapplies the skin that the getter now reports, so the skin is set
                // twice per assignment.
                this.ChangeMode();
            }
        }

        /// <summary>Gets or sets whether the app is using light mode.</summary>
        public bool IsLightMode
        {
            get => AppSkin.Current.IsLight;
            set
            {
                AppSkin.Current.ChangeSkin(value ? "Light" : "Dark");
                this.RaisePropertyChanged("IsLightMode");
                this.RaisePropertyChanged(() => this.IsDarkMode);
                this.ChangeMode();
            }
        }

        /// <summary>Gets the display name of the current application.</summary>
        public string AppName
        {
            get => _appName;
            private set => _appName = value;
        }

        /// <summary>
        /// The MOA app currently shown in the popup's promotion strip. Selected at random each time
        /// the popup opens.
        /// </summary>
        public AppTile CurrentApp
        {
            get => _currentApp;
            private set
            {
                // Equals skips the notification when the same tile is picked again at random.
                if (Equals(value, _currentApp))
                {
                    return;
                }

                _currentApp = value;
                this.RaisePropertyChanged("CurrentApp");
            }
        }

        /// <summary>Command to open application settings.</summary>
        public ICommand OpenSettingsCommand => new DelegateCommand(() =>
        {
            this.TriggerService.Push(new SettingsChangedTrigger());
            this.IsOpen = false;
        });

        /// <summary>Command to open the about dialog.</summary>
        public ICommand OpenAboutCommand => new DelegateCommand(this.OpenAbout);

        /// <summary>Command to open the MCP settings page.</summary>
        public ICommand ConnectAssistantCommand => new DelegateCommand(() =>
        {
            var tr = new SettingsChangedTrigger();
            // The start page makes the settings view open on the MCP page instead of its default
            // page.
            tr.SetModelType(typeof(McpSettingsViewModel));
            this.TriggerService.Push(tr);
            this.IsOpen = false;
        });

        /// <summary>Command to lock the application.</summary>
        public ICommand LockCommand => new DelegateCommand(this.Lock);

        /// <summary>Command to open the encryption management dialog.</summary>
        public ICommand EnableEncryptionCommand => new DelegateCommand(this.OpenEncryptionDialog);

        /// <summary>Command to set the application skin to the light theme.</summary>
        public ICommand SetLightThemeCommand => new DelegateCommand(() =>
        {
            this.ChangeMode(false);
        });

        /// <summary>Command to set the application skin to the dark theme.</summary>
        public ICommand SetDarkThemeCommand => new DelegateCommand(() =>
        {
            this.ChangeMode(true);
        });

        /// <summary>
        /// Command to open the promoted app through the OS shell.
        /// </summary>
        public ICommand OpenPromotedAppCommand => new DelegateCommand(() =>
        {
            // CurrentApp stays null when the promo list is empty, so the command does nothing
            // then.
            if (CurrentApp == null)
            {
                return;
            }

            // Process.Start hands the description string to the shell, so the tile description
            // must be a link or path the shell can open.
            System.Diagnostics.Process.Start(CurrentApp.GetDescription());
        });

        /// <summary>Gets whether encryption is currently enabled.</summary>
        public bool IsEncryptionEnabled
        {
            get => this._isEncryptionEnabled;
            private set => this._isEncryptionEnabled = value;
        }

        #endregion

        #region Command methods

        private void Lock()
        {
            this.TriggerService.Push(new AppNotification());
            this.IsOpen = false;
        }

        private void OpenAbout()
        {
            var dialog = ContainerExtensions.BuildUp(new AboutDialogViewModel());
            // The null-conditional skips the dialog when no global overlay exists, but the popup
            // still closes.
            SubDialogOverlay.GetGlobalOverlay()?.ShowDialog(dialog, false, null, true, false, new Thickness());
            this.IsOpen = false;
        }

        private void UpdateWindowVisibility()
        {
            // The overlay is fetched on every call, so the code works whichever overlay is current
            // at that time.
            PopupOverlay overlayService = PopupService.GetOverlay();
            if (this._window == null)
            {
                // The element starts collapsed and is shown only through the IsOpen branch below.
                this._window = new SettingsChromePopup
                {
                    Visibility = Visibility.Collapsed,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0.0, 15.0, 270.0, 0.0),
                    DataContext = this,
                };

                overlayService.Add(this._window);
                // The handler is subscribed once, together with creating the element, which keeps
                // it from being attached twice.
                PopupService.GetOverlay().ClosedAll += this.OnOverlayClosedAll;
            }

            if (this.IsOpen)
            {
                // A new random app is picked before the element becomes visible, so each opening
                // can show a different promo.
                this.UpdatePromotedApp();
                // Other overlay elements are hidden first, with this popup passed as the one to
                // keep.
                overlayService.HideAll(this._window);
                this._window.Visibility = Visibility.Visible;
                overlayService.ShowClosingBorder();
            }
            else
            {
                // On close the element is set to Hidden, not back to Collapsed.
                this._window.Visibility = Visibility.Hidden;
                overlayService.HideClosingBorder();
            }

            // Re-sync every popup-bound flag here so changes made elsewhere to the skin or the
            // settings are reflected when the user reopens the popup.
            this.RaisePropertyChanged(() => IsDarkMode);
            this.RaisePropertyChanged(() => IsLightMode);
            // The encryption flag is read again on every open or close, because it can be changed
            // from the encryption dialog or elsewhere.
            this.IsEncryptionEnabled = this.SettingsService.GetSettings<Ixvanix.Models.Settings.SettingsEncryption>().IsEnabled;
            this.RaisePropertyChanged(() => this.IsEncryptionEnabled);
            this.UpdateEngine();
        }

        private void OnOverlayClosedAll(object sender, UIElement e)
        {
            // A close-all that names this popup as the survivor must not close it; any other
            // close-all does.
            if (e == this._window)
            {
                return;
            }

            this.IsOpen = false;
        }

        private void ChangeMode()
        {
            AppSkin.Current.ChangeSkin(this.IsDarkMode ? "Dark" : "Light");
        }

        /// <summary>
        /// This overload comes from the theme commands; it sets the skin once and refreshes both
        /// bindings.
        /// </summary>
        private void ChangeMode(bool darkMode)
        {
            AppSkin.Current.ChangeSkin(darkMode ? "Dark" : "Light");
            this.RaisePropertyChanged(() => IsDarkMode);
            this.RaisePropertyChanged(() => IsLightMode);
        }

        #endregion

        #region IBuildUpInitialize implementation

        /// <summary>Called when the view model is built up by the DI container.</summary>
        public void OnBuiltUp()
        {
            this.UpdatePromotedApp();
            this.UpdateEngine();
        }

        /// <summary>
        /// Returns a completed Task so callers can ignore it; both callers discard the result.
        /// </summary>
        private Task UpdateEngine()
        {
            AppName = "BELRATOR";
            this.RaisePropertyChanged(() => AppName);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Picks a random promoted app from the pool, building the pool on first use.
        /// </summary>
        private void UpdatePromotedApp()
        {
            // The list is built only once per instance; later calls only pick from it.
            this._promotedApps = this._promotedApps ?? CreateFallbackApps();
            var app = this._promotedApps;
            if (app.Count == 0)
            {
                return;
            }

            // Random.Next(n) returns a value from 0 to n-1, so the index is always in range for a
            // list that is not empty.
            CurrentApp = app[_rng.Next(app.Count)];
        }

        /// <summary>
        /// Builds the static promoted-app list.
        /// </summary>
        private static List<AppTile> CreateFallbackApps()
        {
            var result = new List<AppTile>();
            // The tiles are built at first use, so the taglines use the language active at that
            // moment.
            result.Add(new AppTile(
                Loc.Get("Chrome.Promo.Try", "FTPie"),
                Loc.Get("Chrome.Promo.Ftpie.Tagline"),
                "https://promo-one.example?referrer=belrator",
                "Resources/Images/Apps/ftpie.png",
                HexColor("#2ECC71")));
            result.Add(new AppTile(
                Loc.Get("Chrome.Promo.Try", "BackupKit"),
                Loc.Get("Chrome.Promo.Backupkit.Tagline"),
                "https://promo-two.example?referrer=belrator",
                "Resources/Images/Apps/backupkit.png",
                HexColor("#6366F1")));
            return result;
        }

        private static Color HexColor(string hex)
        {
            // ConvertFromString throws on a malformed string, so each literal here has to be a
            // valid color.
            return (Color)ColorConverter.ConvertFromString(hex);
        }

        #endregion

        private void OpenEncryptionDialog()
        {
            var viewOk = ContainerExtensions.BuildUp(new SetEncryptionViewModel());

            SubDialogOverlay.GetGlobalOverlay()?.ShowDialog(
                DialogsUtil.AsTitleDialog(viewOk),
                false, null, true, false, new Thickness());

            // The popup is closed after the dialog is requested, and this call does not wait for
            // the dialog to finish.
            this.IsOpen = false;
        }
    }
}
