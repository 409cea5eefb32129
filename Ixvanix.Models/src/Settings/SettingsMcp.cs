using Ixvanix.Models.Models;

namespace Ixvanix.Models.Settings
{
    /// <summary>
    /// Every switch defaults to false and stores it on first read, so nothing is enabled until it
    /// is set.
    /// </summary>
    public class SettingsMcp : SettingsBase
    {
        #region Private fields

        private bool? _enabled;
        private bool? _writeEnabled;
        private bool? _allowUnlock;
        private bool? _automationEnabled;

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets whether the local MCP server feature is enabled. Off by default.
        /// </summary>
        public bool Enabled
        {
            get => _enabled ??= false;
            set
            {
                _enabled = value;
                OnPropertyChanged(nameof(Enabled));
            }
        }

        /// <summary>
        /// Gets or sets whether write tools (add/update) are enabled.
        /// </summary>
        public bool WriteEnabled
        {
            get => _writeEnabled ??= false;
            set
            {
                _writeEnabled = value;
                OnPropertyChanged(nameof(WriteEnabled));
            }
        }

        /// <summary>
        /// Gets or sets whether the agent is allowed to unlock the app vault.
        /// </summary>
        public bool AllowUnlock
        {
            get => _allowUnlock ??= false;
            set
            {
                _allowUnlock = value;
                OnPropertyChanged(nameof(AllowUnlock));
            }
        }

        /// <summary>
        /// Gets or sets whether high-level automation tools are enabled.
        /// </summary>
        public bool AutomationEnabled
        {
            get => _automationEnabled ??= false;
            set
            {
                _automationEnabled = value;
                OnPropertyChanged(nameof(AutomationEnabled));
            }
        }

        #endregion
    }
}
