/*
 * Settings for debugging and logging. Each setter stores the value and raises PropertyChanged, and
 * the getters substitute defaults without storing them.
 */
using Ixvanix.Models.Models;

namespace Ixvanix.Models.Settings
{
    public class SettingsDebug : SettingsBase
    {
        #region Private fields

        private string? _seqEndpoint;
        private bool? _addLogsButtonToMainMenu;
        private bool? _isSeqConnected;

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets the SEQ endpoint
        /// </summary>
        public string SeqEndpoint
        {
            // A null field falls back to a local endpoint on port 5341; the default is returned,
            // not stored.
            get => _seqEndpoint ?? "http://localhost:5341";
            set
            {
                _seqEndpoint = value;
                OnPropertyChanged(nameof(SeqEndpoint));
            }
        }

        public bool? AddLogsButtonToMainMenu
        {
            get => _addLogsButtonToMainMenu ?? false;
            set
            {
                _addLogsButtonToMainMenu = value;
                OnPropertyChanged(nameof(AddLogsButtonToMainMenu));
            }
        }

        public bool? IsSeqConnected
        {
            // A null field reads as false, so the connected state is false until something sets
            // it.
            get => _isSeqConnected ?? false;
            set
            {
                _isSeqConnected = value;
                OnPropertyChanged(nameof(IsSeqConnected));
            }
        }

        #endregion
    }
}
