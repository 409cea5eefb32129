/*
 * Editor and note-list settings. Each setter stores its value and raises PropertyChanged. Most
 * getters write a default into the backing field on first read, while LastNoteId and Placeholder
 * have no default and stay null until set. Sizes and widths are kept as strings, not numbers, so
 * no range or format is checked here.
 */
using Ixvanix.Models.Models;

namespace Ixvanix.Models.Settings
{
    public class SettingsNotes : SettingsBase
    {
        #region Private fields

        private string? _lastNoteId;
        private NotesSortBy? _sortNotesBy;
        private string? _fontSize;
        private string? _fontFamily;
        private string? _lineHeight;
        private string? _editorPadding;
        private string? _maxContentWidth;
        private bool? _toolbarVisible;
        private string? _placeholder;
        private bool? _spellcheck;

        #endregion

        #region Public properties

        public NotesSortBy SortNotesBy
        {
            // Ordering by creation date is stored as the default on first read.
            get => _sortNotesBy ??= NotesSortBy.CreationDate;
            set
            {
                _sortNotesBy = value;
                OnPropertyChanged(nameof(SortNotesBy));
            }
        }

        public string LastNoteId
        {
            // Returned as stored, so it is null until a note Id is assigned.
            get => _lastNoteId;
            set
            {
                _lastNoteId = value;
                OnPropertyChanged(nameof(LastNoteId));
            }
        }

        public string FontSize
        {
            // Size defaults are font 14, line height 1.5, padding 16 and content width 680; each
            // is stored as text on first read.
            get => _fontSize ??= "14";
            set
            {
                _fontSize = value;
                OnPropertyChanged(nameof(FontSize));
            }
        }

        public string FontFamily
        {
            // The font family default is stored on first read. Any string is accepted, including
            // null, which brings the default back on the next read.
            get => _fontFamily ??= "Consolas";
            set
            {
                _fontFamily = value;
                OnPropertyChanged(nameof(FontFamily));
            }
        }

        public string LineHeight
        {
            get => _lineHeight ??= "1.5";
            set
            {
                _lineHeight = value;
                OnPropertyChanged(nameof(LineHeight));
            }
        }

        public string EditorPadding
        {
            get => _editorPadding ??= "16";
            set
            {
                _editorPadding = value;
                OnPropertyChanged(nameof(EditorPadding));
            }
        }

        public string MaxContentWidth
        {
            get => _maxContentWidth ??= "680";
            set
            {
                _maxContentWidth = value;
                OnPropertyChanged(nameof(MaxContentWidth));
            }
        }

        public bool ToolbarVisible
        {
            // The toolbar starts visible; true is stored on first read.
            get => _toolbarVisible ??= true;
            set
            {
                _toolbarVisible = value;
                OnPropertyChanged(nameof(ToolbarVisible));
            }
        }

        public string Placeholder
        {
            get => _placeholder;
            set
            {
                _placeholder = value;
                OnPropertyChanged(nameof(Placeholder));
            }
        }

        public bool Spellcheck
        {
            // Spell checking starts off; false is stored on first read.
            get => _spellcheck ??= false;
            set
            {
                _spellcheck = value;
                OnPropertyChanged(nameof(Spellcheck));
            }
        }

        #endregion
    }

}
