/*
 * Holds app-wide behaviour settings as nullable backing fields behind public properties. Each
 * setter stores the value and raises PropertyChanged through SettingsBase; some setters first
 * compare and return early, so equal values raise nothing. Getters follow two patterns: ?? returns
 * a default while leaving the field null, and ??= writes the default into the field on first read
 * without raising the event. Window position and size have no default and stay null until set, and
 * IsInitialized is a plain bool that starts false.
 */
using System;
using Ixvanix.Models.Models;

namespace Ixvanix.Models.Settings
{
    /// <summary>
    /// The common settings are about the app's behaviour
    /// </summary>
    public class SettingsCommon : SettingsBase
    {
        #region Private fields

        private string? _timeZone;
        private bool? _minimizeToTray;
        private bool? _autoUpdates;
        private double? _mainWindowLeft;
        private double? _mainWindowTop;
        private double? _mainWindowWidth;
        private double? _mainWindowHeight;
        private bool? _mainWindowIsMaximized;
        private bool? _popupNotificationsEnabled;
        private bool? _soundForPopupNotificationsEnabled;
        private bool? _popupNotificationsShowInApp;
        private bool? _telegramNotificationsEnabled;
        private bool? _tosAccepted;
        private string? _skin;
        private bool _isInitialized;
        private bool? _showUpdateDetails;
        private string? _lastUsedVersion;
        private string? _globalOpenHotKey;
        private string? _lockNotesHotKey;
        private string? _language;

        #endregion

        public string TimeZone
        {
            // The first read stores the machine's local time zone Id, so it stays fixed for this
            // instance even if the system zone changes later. Assigning null makes the next read
            // store the current local Id again.
            get => _timeZone ??= TimeZoneInfo.Local.Id;
            set
            {
                _timeZone = value;
                OnPropertyChanged(nameof(TimeZone));
            }
        }

        public string Skin
        {
            // Assigning null is accepted: the next read stores light again, so the property never
            // returns null.
            get => _skin ??= "light";
            set
            {
                _skin = value;
                OnPropertyChanged(nameof(Skin));
            }
        }

        /// <summary>
        /// Declared bool? but the getter never returns null; a null field reads as false.
        /// </summary>
        public bool? MinimizeToTray
        {
            get => _minimizeToTray ?? false;
            set
            {
                _minimizeToTray = value;
                OnPropertyChanged(nameof(MinimizeToTray));
            }
        }

        public bool AutoUpdates
        {
            // AutoUpdates is a plain bool; true is written into the field on first read.
            get => _autoUpdates ??= true;
            set
            {
                _autoUpdates = value;
                OnPropertyChanged(nameof(AutoUpdates));
            }
        }

        public double? MainWindowLeft
        {
            // Returns the stored value as is, so it stays null until a position is set.
            get => _mainWindowLeft;
            set
            {
                _mainWindowLeft = value;
                OnPropertyChanged(nameof(MainWindowLeft));
            }
        }

        public double? MainWindowTop
        {
            get => _mainWindowTop;
            set
            {
                _mainWindowTop = value;
                OnPropertyChanged(nameof(MainWindowTop));
            }
        }

        public double? MainWindowWidth
        {
            get => _mainWindowWidth;
            set
            {
                _mainWindowWidth = value;
                OnPropertyChanged(nameof(MainWindowWidth));
            }
        }

        public double? MainWindowHeight
        {
            get => _mainWindowHeight;
            set
            {
                _mainWindowHeight = value;
                OnPropertyChanged(nameof(MainWindowHeight));
            }
        }

        public bool? MainWindowIsMaximized
        {
            // An unset value reads as true, so a fresh settings object reports a maximized main
            // window.
            get => _mainWindowIsMaximized ?? true;
            set
            {
                _mainWindowIsMaximized = value;
                OnPropertyChanged(nameof(MainWindowIsMaximized));
            }
        }

        public bool? PopupNotificationsEnabled
        {
            get => _popupNotificationsEnabled ?? true;
            set
            {
                _popupNotificationsEnabled = value;
                OnPropertyChanged(nameof(PopupNotificationsEnabled));
            }
        }

        public bool PopupNotificationsShowInApp
        {
            // Unlike the nullable bool properties beside it, this one is a plain bool and stores
            // false on first read.
            get => _popupNotificationsShowInApp ??= false;
            set
            {
                _popupNotificationsShowInApp = value;
                OnPropertyChanged(nameof(PopupNotificationsShowInApp));
            }
        }

        public bool? SoundForPopupNotificationsEnabled
        {
            get => _soundForPopupNotificationsEnabled ?? true;
            set
            {
                _soundForPopupNotificationsEnabled = value;
                OnPropertyChanged(nameof(SoundForPopupNotificationsEnabled));
            }
        }

        public bool? TelegramNotificationsEnabled
        {
            // A null field reads as false, so this notification channel is off until enabled.
            get => _telegramNotificationsEnabled ?? false;
            set
            {
                _telegramNotificationsEnabled = value;
                OnPropertyChanged(nameof(TelegramNotificationsEnabled));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the process of initialization has been completed.
        /// <para>It should be handled in order to wait until viewmodel finishes the initialization with database restore or whatever.</para>
        /// </summary>
        public bool IsInitialized
        {
            get => _isInitialized;
            set
            {
                // Skipping equal values stops repeated true assignments from raising the event
                // again, so handlers see one change per transition.
                if (value == _isInitialized)
                    return;

                _isInitialized = value;
                OnPropertyChanged(nameof(IsInitialized));
            }
        }
        
        public bool ShowUpdateDetails
        {
            get => _showUpdateDetails ??= true;
            set
            {
                _showUpdateDetails = value;
                OnPropertyChanged(nameof(ShowUpdateDetails));
            }
        }

        public string? LastUsedVersion
        {
            get => _lastUsedVersion;
            set
            {
                // Null compares equal to null here, so clearing an already empty value raises
                // nothing.
                if (_lastUsedVersion == value)
                    return;

                _lastUsedVersion = value;
                OnPropertyChanged(nameof(LastUsedVersion));
            }
        }

        /// <summary>
        /// Gets or sets whether user have already accepted and agreed with the Terms of Use and Privacy Policy
        /// </summary>
        public bool? TosAccepted
        {
            // A null field reads as false, so acceptance counts only after an explicit true.
            get => _tosAccepted ?? false;
            set
            {
                _tosAccepted = value;
                OnPropertyChanged(nameof(TosAccepted));
            }
        }

        public string GlobalOpenHotKey
        {
            get => _globalOpenHotKey ??= "Ctrl+L";
            set
            {
                // The check compares with the raw field, not the getter. Before the first read the
                // field is null, so assigning Ctrl+L still stores it and raises the event.
                if (value == _globalOpenHotKey)
                    return;

                _globalOpenHotKey = value;
                OnPropertyChanged(nameof(GlobalOpenHotKey));
            }
        }

        public string LockNotesHotKey
        {
            get => _lockNotesHotKey ??= "Ctrl+Alt+L";
            set
            {
                if (value == _lockNotesHotKey)
                    return;

                _lockNotesHotKey = value;
                OnPropertyChanged(nameof(LockNotesHotKey));
            }
        }

        public string Language
        {
            // The default en-US is stored on first read; the equality check then skips setting the
            // same value.
            get => _language ??= "en-US";
            set
            {
                if (value == _language)
                    return;

                _language = value;
                OnPropertyChanged(nameof(Language));
            }
        }


    }
}
