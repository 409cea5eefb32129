using System.Windows.Input;
using GalaSoft.MvvmLight;
using Ixvanix.Common.Localization;
using NeatView.Misc;

namespace Views
{
    /// <summary>
    /// One row of the hotkeys page: an action, its effective chord, and rebinding or resetting it
    /// through HotkeyOverrides.
    /// </summary>
    internal sealed class HotkeyItemViewModel : ViewModelBase
    {
        private readonly HotKeyDefinition _definition;
        private readonly HotKeySettingsViewModel _owner;
        private bool _isEditing;
        private string _conflict;

        public HotkeyItemViewModel(HotKeyDefinition definition, HotKeySettingsViewModel owner)
        {
            _definition = definition;
            _owner = owner;
        }

        public string Key => _definition.Key;

        public string Title => Loc.Get(_definition.GetDisplayName());

        /// <summary>
        /// The effective chords as text. Setting it rebinds the action: empty text leaves it
        /// unbound, text that does not parse is ignored, a global hotkey's chord is refused.
        /// </summary>
        public string HotKey
        {
            get => HotkeyOverrides.GetDisplayText(Key);
            set
            {
                var chord = ParsedKeyGesture.Parse(value);
                if (!string.IsNullOrEmpty(value) && !chord.IsValid())
                {
                    return;
                }

                if (_owner.IsHotKeyInUse(chord))
                {
                    Conflict = "Already used by a global hotkey";
                    RaisePropertyChanged(() => HotKey);
                    return;
                }

                // Another action's default chord is only pointed out; both stay bound.
                var other = HotkeyOverrides.FindDefinition(Key, chord);
                Conflict = other != null ? "Also the default of \"" + Loc.Get(other.GetDisplayName()) + "\"" : null;
                HotkeyOverrides.SetBinding(Key, chord);
                _owner.RefreshOverrides();
            }
        }

        public string Conflict
        {
            get => _conflict;
            private set
            {
                _conflict = value;
                RaisePropertyChanged(() => Conflict);
            }
        }

        public bool IsEditing
        {
            get => _isEditing;
            set
            {
                if (value == _isEditing)
                    return;

                _isEditing = value;
                RaisePropertyChanged(() => IsEditing);
            }
        }

        public bool HasOverride => IsCustomEvent();

        public ICommand ResetCommand => new DelegateCommand(() =>
        {
            ResetToDefault();
            _owner.RefreshOverrides();
        });

        /// <summary>True when the user rebound this action.</summary>
        public bool IsCustomEvent() => HotkeyOverrides.HasOverride(Key);

        /// <summary>Drops this action's override, if any, and shows its default chords again.</summary>
        public void ResetToDefault()
        {
            HotkeyOverrides.ClearOverride(Key);
            IsEditing = false;
            Conflict = null;
            RaisePropertyChanged(() => HotKey);
        }

        public void NotifyOverrideStateChanged()
        {
            RaisePropertyChanged(() => HasOverride);
            RaisePropertyChanged(() => HotKey);
        }

        public void RefreshTitle()
        {
            RaisePropertyChanged(() => Title);
        }
    }
}
