/*
 * Settings group for note encryption. It stores strings for the salt, password verifier and key
 * canary plus pending counterparts, flags for encryption and pending removal, and the auto-lock
 * options. Every setter stores its value and raises PropertyChanged, so listeners see each field
 * change separately. The string values have no defaults and are null until assigned.
 */
using System;
using System.Linq;
using Ixvanix.Models.Models;

namespace Ixvanix.Models.Settings
{
    public class SettingsEncryption : SettingsBase
    {
        #region Private fields

        private bool? _isEnabled;
        private string _salt;
        private string _passwordVerifier;
        private string _keyCanary;
        /// <summary>
        /// The pending values are kept in fields separate from the current salt and canary, so both
        /// sets can exist at the same time.
        /// </summary>
        private string _pendingSalt;
        private string _pendingKeyCanary;
        private bool? _pendingRemoval;
        private bool? _autoLockEnabled;
        private int? _autoLockMinutes;

        /// <summary>
        /// Minimum auto-lock timeout in minutes
        /// </summary>
        public const int MinAutoLockMinutes = 1;

        /// <summary>
        /// Maximum auto-lock timeout in minutes
        /// </summary>
        public const int MaxAutoLockMinutes = 240;

        #endregion

        #region Public properties

        public bool IsEnabled
        {
            // A null field reads as false, so encryption counts as off until it is explicitly
            // enabled.
            get => _isEnabled ?? false;
            set
            {
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        public string Salt
        {
            get => _salt;
            set
            {
                _salt = value;
                OnPropertyChanged(nameof(Salt));
            }
        }

        public string PasswordVerifier
        {
            get => _passwordVerifier;
            set
            {
                _passwordVerifier = value;
                OnPropertyChanged(nameof(PasswordVerifier));
            }
        }

        public string KeyCanary
        {
            get => _keyCanary;
            set
            {
                _keyCanary = value;
                OnPropertyChanged(nameof(KeyCanary));
            }
        }

        public string PendingSalt
        {
            get => _pendingSalt;
            set
            {
                _pendingSalt = value;
                OnPropertyChanged(nameof(PendingSalt));
            }
        }

        public string PendingKeyCanary
        {
            get => _pendingKeyCanary;
            set
            {
                _pendingKeyCanary = value;
                OnPropertyChanged(nameof(PendingKeyCanary));
            }
        }

        public bool PendingRemoval
        {
            // A null field reads as false; the default is not stored.
            get => _pendingRemoval ?? false;
            set
            {
                _pendingRemoval = value;
                OnPropertyChanged(nameof(PendingRemoval));
            }
        }

        public bool AutoLockEnabled
        {
            // Auto-lock defaults to on, and true is written into the field on first read.
            get => _autoLockEnabled ??= true;
            set
            {
                _autoLockEnabled = value;
                OnPropertyChanged(nameof(AutoLockEnabled));
            }
        }

        public int AutoLockMinutes
        {
            // The default of 10 minutes is stored on first read without clamping; it lies inside
            // the allowed range.
            get => _autoLockMinutes ??= 10;
            set
            {
                // Clamps the value into 1..240 before storing: 0 becomes 1, 500 becomes 240, and
                // 30 stays 30. The event fires even when the value is unchanged.
                _autoLockMinutes = Math.Max(MinAutoLockMinutes, Math.Min(MaxAutoLockMinutes, value));
                OnPropertyChanged(nameof(AutoLockMinutes));
            }
        }

        #endregion
    }
}
