/*
 * Keeps one lazily created registry of skins and which one is current. Each skin is registered
 * with a base name, Dark, Light or itself, and gets a SkinInfo entry for binding. Registration
 * order fixes the order of the next and previous cycle, and the first skin registered becomes
 * current. ChangeSkin resolves a requested name, sets the current skin, raises every dependent
 * notification, then asks the application's skin resource dictionaries to reload. ShouldLoad tells
 * whether a dictionary tagged with a skin name belongs to the current skin. An optional gate
 * function marks SkinInfo entries as gated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace NeatView.Misc {
	public class AppSkin : INotifyPropertyChanged {
		/// <summary>
		/// Created on first access of Current; the private constructor leaves that as the only
		/// instance.
		/// </summary>
		private static AppSkin _current;
		public static AppSkin Current => _current ?? (_current = new AppSkin());

		public const string DarkBase = "Dark";
		public const string LightBase = "Light";

		private string _skin;
		private Func<string, bool> _gate;
		/// <summary>
		/// Order of registration, which is the cycling order for Step and the last fallback order
		/// in Resolve.
		/// </summary>
		private readonly List<string> _skins = new List<string>();
		/// <summary>
		/// Skin name to base name, case-insensitive; a skin registered without a base maps to
		/// itself.
		/// </summary>
		private readonly Dictionary<string, string> _bases =
			new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// For each assembly, the skin names it supplies dictionaries for, consulted by ShouldLoad.
		/// </summary>
		private readonly Dictionary<string, HashSet<string>> _byAssembly =
			new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
		private readonly List<SkinInfo> _infos = new List<SkinInfo>();
		private AppSkin() {}

		public event PropertyChangedEventHandler PropertyChanged;
		public event EventHandler SkinChanged;

		public string Skin {
			get => _skin;
			private set {
				// Ordinal comparison, so a change of letter case alone still counts and raises
				// every dependent notification.
				if (string.Equals(_skin, value, StringComparison.Ordinal)) return;
				_skin = value;
				Raise(nameof(Skin)); Raise(nameof(SelectedSkin)); Raise(nameof(SelectedSkinInfo));
				Raise(nameof(Base)); Raise(nameof(IsDark)); Raise(nameof(IsLight));
			}
		}

		public IReadOnlyList<string> Skins => _skins;

		public string SelectedSkin {
			get => Skin;
			set {
				if (!string.IsNullOrEmpty(value)) {
					ChangeSkin(value);
				}
			}
		}

		public IReadOnlyList<SkinInfo> SkinList => _infos;

		public SkinInfo SelectedSkinInfo {
			get => _infos.FirstOrDefault(i => string.Equals(i.Name, _skin, StringComparison.OrdinalIgnoreCase));
			set { if (value != null) ChangeSkin(value.Name); }
		}

		/// <summary>
		/// Setting the gate re-evaluates every registered SkinInfo; if the gate's answers change
		/// later, RefreshGates must be called again.
		/// </summary>
		public Func<string, bool> SkinGate {
			get => _gate;
			set { _gate = value; RefreshGates(); }
		}

		public void RefreshGates() {
			foreach (var info in _infos) info.IsGated = _gate != null && _gate(info.Name);
		}

		public bool IsBase(string skin) =>
			string.Equals(skin, DarkBase, StringComparison.OrdinalIgnoreCase) ||
			string.Equals(skin, LightBase, StringComparison.OrdinalIgnoreCase);

		public bool IsGated(string skin) {
			SkinInfo info = _infos.FirstOrDefault(i => string.Equals(i.Name, skin, StringComparison.OrdinalIgnoreCase));
			return info != null && info.IsGated;
		}

		public string Base => BaseOf(Skin);

		/// <summary>
		/// Dark and Light bases answer directly; any other base, a skin registered without one, or
		/// no skin at all falls back to sampling the background brush.
		/// </summary>
		public bool IsDark {
			get {
				string b = Base;
				if (string.Equals(b, LightBase, StringComparison.OrdinalIgnoreCase)) return false;
				if (string.Equals(b, DarkBase, StringComparison.OrdinalIgnoreCase)) return true;
				return ProbeIsDark();
			}
		}

		public bool IsLight => !IsDark;
		/// <summary>
		/// Each get builds a new command object.
		/// </summary>
		public ICommand NextSkinCommand => new DelegateCommand(SwitchToNextSkin);
		public ICommand PreviousSkinCommand => new DelegateCommand(SwitchToPreviousSkin);

		public string BaseOf(string skin) {
			if (string.IsNullOrEmpty(skin)) return null;
			if (!_bases.TryGetValue(skin, out string b) || string.IsNullOrEmpty(b)) return skin;
			return b;
		}

		public void RegisterSkin(string name, string baseSkin = null) {
			if (string.IsNullOrEmpty(name)) return;
			// The first non-empty base stored for a name wins; later registrations add a base only
			// when none is stored.
			if (!_bases.ContainsKey(name) || string.IsNullOrEmpty(_bases[name]))
				_bases[name] = string.IsNullOrEmpty(baseSkin) ? name : baseSkin;
			if (!_skins.Contains(name, StringComparer.OrdinalIgnoreCase)) {
				_skins.Add(name);
				string b = _bases[name];
				// Any base other than Light counts as dark for the SkinInfo flag.
				bool dark = !string.Equals(b, LightBase, StringComparison.OrdinalIgnoreCase);
				var info = new SkinInfo(name, b, dark);
				info.IsGated = _gate != null && _gate(name);
				_infos.Add(info);
				Raise(nameof(SkinList));
			}
			// The first registered skin becomes current without Apply or SkinChanged.
			if (string.IsNullOrEmpty(_skin)) Skin = name;
		}

		public void RegisterDictionary(string assembly, string skinName) {
			if (string.IsNullOrEmpty(assembly) || string.IsNullOrEmpty(skinName)) return;
			if (!_byAssembly.TryGetValue(assembly, out HashSet<string> set)) _byAssembly[assembly] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			set.Add(skinName);
		}

		/// <summary>
		/// Example: current skin "Ocean" with base "Dark". An assembly that registered only "Dark"
		/// gets true for "Dark". One that registered "Ocean" gets false for "Dark", so its Ocean
		/// dictionary is used instead of the base one.
		/// </summary>
		public bool ShouldLoad(string assembly, string skinName) {
			if (string.IsNullOrEmpty(_skin) || string.IsNullOrEmpty(skinName)) return false;
			if (string.Equals(skinName, _skin, StringComparison.OrdinalIgnoreCase)) return true;
			if (!string.IsNullOrEmpty(assembly) && _byAssembly.TryGetValue(assembly, out HashSet<string> set) && set.Contains(_skin)) return false;
			return string.Equals(skinName, BaseOf(_skin), StringComparison.OrdinalIgnoreCase);
		}

		public void SwitchToNextSkin() => Step(1);
		public void SwitchToPreviousSkin() => Step(-1);

		/// <summary>
		/// Returns false only when no skins are registered. Apply runs even when the skin is
		/// unchanged, while SkinChanged fires only on a change.
		/// </summary>
		public bool ChangeSkin(string newSkin) {
			string resolved = Resolve(newSkin);
			if (string.IsNullOrEmpty(resolved)) return false;
			bool changed = !string.Equals(resolved, _skin, StringComparison.Ordinal);

			Skin = resolved;
			Apply();
			if (changed) SkinChanged?.Invoke(this, EventArgs.Empty);
			return true;
		}

		public void Apply() {
			Application app = Application.Current;
			if (app == null) return;
			foreach (ResourceDictionary md in app.Resources.MergedDictionaries)
				if (md is SkinResourceDictionary s) s.UpdateSource();
		}

		/// <summary>
		/// The order is a case-insensitive exact match returning the registered spelling, then the
		/// registered skin equal to the request's base, then the current skin, then the first
		/// registered one.
		/// </summary>
		private string Resolve(string requested) {
			if (_skins.Count == 0) return null;
			if (string.IsNullOrEmpty(requested)) return _skin ?? _skins[0];
			string exact = _skins.FirstOrDefault(s => string.Equals(s, requested, StringComparison.OrdinalIgnoreCase));
			if (exact != null) return exact;
			string b = BaseOf(requested);
			return _skins.FirstOrDefault(s => string.Equals(s, b, StringComparison.OrdinalIgnoreCase))
				?? _skin ?? _skins[0];
		}

		/// <summary>
		/// Wraps both ways: with 3 skins and the current one at index 0, Step(-1) gives (0 - 1) % 3
		/// = -1, corrected to 2, the last skin. An unknown current skin counts as index 0.
		/// </summary>
		private void Step(int delta) {
			if (_skins.Count == 0) return;
			int i = _skins.FindIndex(s => string.Equals(s, _skin, StringComparison.OrdinalIgnoreCase));
			if (i < 0) i = 0;
			i = (i + delta) % _skins.Count;
			if (i < 0) i += _skins.Count;
			ChangeSkin(_skins[i]);
		}

		/// <summary>
		/// An exception, or a missing or non-solid BackgroundBrush, answers dark.
		/// </summary>
		private static bool ProbeIsDark() {
			try {
				if (Application.Current?.TryFindResource("BackgroundBrush") is SolidColorBrush b) {
					Color c = b.Color;
					// Relative luminance from linearized channels. A gray of 128 gives about 0.216
					// per channel and 0.216 in total, so it is dark; white gives 1.0, so it is
					// light.
					double lum = 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
					return lum < 0.5;
				}
			} catch {
			}
			return true;
		}

		private static double Channel(byte v) {
			double s = v / 255.0;
			// Standard sRGB-to-linear conversion of one 0 to 255 channel into the range 0 to 1.
			return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
		}

		private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}
}
