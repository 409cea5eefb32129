using System;
using System.Windows;

namespace NeatView.Misc
{
    /// <summary>
    /// A skin's ResourceDictionary, included in the app ONLY while that skin is active.
    /// Assigning a different skin is an atomic Source swap: the outgoing dictionary's entries (and every DynamicResource bound to them) go
    /// before the incoming one's arrive.
    /// </summary>
    public class SkinResourceDictionary : ResourceDictionary
    {
        private readonly string _assembly;
        private readonly string _name;
        private Uri _source;
        private bool _live;

        public SkinResourceDictionary(string assembly, string name)
        {
            _assembly = assembly;
            _name = name;
        }

        public string SkinName { get => _name; }
        public string AssemblyName { get => _assembly; }

        /// <summary>The skin pack's source. Setting it applies the load gate immediately.</summary>
        public Uri SkinSource
        {
            get => _source;
            set
            {
                _source = value;
                UpdateSource();
            }
        }

        /// <summary>
        /// Re-evaluates the gate and must be called again whenever the active skin changes. It is a
        /// no-op when the gate is unchanged and, if loaded, Source already matches.
        /// </summary>
        public void UpdateSource()
        {
            bool wanted = AppSkin.Current.ShouldLoad(_assembly, _name);
            if (wanted == _live && (!wanted || Source == _source))
                return;
            if (wanted)
            {
                // With a null source the dictionary is marked live but stays empty.
                if (_source != null)
                    Source = _source;
            }
            else
                Clear();
            _live = wanted;
        }
    }
}
