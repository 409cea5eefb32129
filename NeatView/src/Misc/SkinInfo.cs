using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace NeatView.Misc
{
    /// <summary>
    /// One entry in the skin selector dropdown. The two swatches are read from the
    /// skin's merged <see cref="SkinResourceDictionary"/> sources on first access.
    /// </summary>
    public sealed class SkinInfo : INotifyPropertyChanged
    {
        private Brush _background;
        private Brush _accent;
        private bool _resolved;
        private bool _isGated;

        internal SkinInfo(string name, string baseSkin, bool isDark)
        {
            Name = name;
            Base = baseSkin;
            IsDark = isDark;
        }

        public string Name { get; }
        public string Base { get; }
        public bool IsDark { get; }

        /// <summary>Marks this entry as gated in the selector.</summary>
        public bool IsGated
        {
            get => _isGated;
            internal set
            {
                if (_isGated == value)
                    return;
                _isGated = value;
                Raise(nameof(IsGated));
            }
        }
        /// <summary>
        /// No change notification is raised when the swatches resolve; the values are computed on
        /// the first read.
        /// </summary>
        public Brush Background { get { Resolve(); return _background; } }
        public Brush Accent { get { Resolve(); return _accent; } }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The flag is set before any work, so a failure or a missing application is never retried
        /// and the swatches stay null for this object's lifetime.
        /// </summary>
        private void Resolve()
        {
            if (_resolved)
                return;
            _resolved = true;

            try
            {
                if (Application.Current == null)
                    return;

                // Walk the merged dictionaries rather than construct one ourselves: first match wins,
                // so on a skin implemented by several assemblies the main one (registered first)
                // supplies the swatch.
                foreach (var uri in Application.Current.Resources.MergedDictionaries
                    .OfType<SkinResourceDictionary>()
                    .Where(d => string.Equals(d.SkinName, Name, StringComparison.OrdinalIgnoreCase))
                    .Select(d => d.SkinSource)
                    .Where(u => u != null))
                {
                    // A fresh dictionary is loaded from the same Source because the skin's live
                    // dictionary is empty while the skin is inactive.
                    var dict = new ResourceDictionary { Source = uri };
                    // The indexer returns null for a missing key, so a source without
                    // BackgroundBrush is skipped and the next one is tried.
                    if (dict["BackgroundBrush"] is Brush background)
                    {
                        _background = Freeze(background);
                        // When AccentColor is missing or isn't a Brush, the accent reuses the
                        // background.
                        _accent = Freeze(dict["AccentColor"] as Brush) ?? _background;
                        return;
                    }
                }
            }
            catch
            {
                // Leave both null on any resource failure.
            }
        }

        /// <summary>
        /// An unfrozen brush is cloned before freezing so the instance held by the dictionary stays
        /// mutable. A brush that is already frozen is returned as is.
        /// </summary>
        private static Brush Freeze(Brush b)
        {
            if (b == null)
                return null;
            if (b.CanFreeze && !b.IsFrozen)
                b = b.Clone();
            if (b.CanFreeze && !b.IsFrozen)
                b.Freeze();
            return b;
        }

        private void Raise(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public override string ToString() => Name;
    }
}
