using Ixvanix.Models.Models;

namespace Ixvanix.Models.Settings
{
    /// <summary>
    /// Radio playback state kept for each user.
    /// </summary>
    public class SettingsRadio : SettingsBase
    {
        #region Private fields

        private string? _stationKey;
        private int? _volume;

        #endregion

        #region Public properties — per-user state

        /// <summary>
        /// Gets or sets the last-played radiko station (format: {region}:{stationId})
        /// </summary>
        public string? StationKey
        {
            // Null means no station was played before.
            get => _stationKey;
            set
            {
                _stationKey = value;
                OnPropertyChanged(nameof(StationKey));
            }
        }

        /// <summary>
        /// Gets or sets the Nogara radio volume slider value (0–100)
        /// </summary>
        public int Volume
        {
            // Reads 60 while unset. The setter stores the value as given, so the 0 to 100 range
            // depends on the caller.
            get => _volume ?? 60;
            set
            {
                _volume = value;
                OnPropertyChanged(nameof(Volume));
            }
        }

        #endregion
    }
}
