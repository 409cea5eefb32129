using System.Collections.Generic;
using Ixvanix.Models.Models;

namespace Ixvanix.Models.Settings
{
    /// <summary>
    /// Only actions listed in Overrides deviate from their default hotkeys.
    /// </summary>
    public class SettingsHotkeys : SettingsBase
    {
        #region Private fields

        private Dictionary<string, string>? _overrides;

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets per-action hotkey overrides. Key = HotkeyRegistry action ID, Value = serialized HotkeyData
        /// </summary>
        public Dictionary<string, string> Overrides
        {
            // Never returns null. Adding or removing entries on the returned dictionary raises no
            // PropertyChanged, but assigning a new dictionary does.
            get => _overrides ??= new Dictionary<string, string>();
            set
            {
                _overrides = value;
                OnPropertyChanged(nameof(Overrides));
            }
        }

        #endregion
    }
}
