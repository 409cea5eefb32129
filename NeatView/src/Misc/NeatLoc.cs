/*
 * Static localization entry point. Current is a fixed proxy around a replaceable provider, so
 * bindings made against it stay valid when Set swaps providers. Each swap, or a provider-wide
 * change, raises "Item[]", then notifies weakly held listeners and the LanguageChanged event. Get
 * falls back from the provider to NeatLocDefaults and finally to the key itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace NeatView.Misc {
	public static class NeatLoc {
		private static readonly object ListenersGate = new object();
		/// <summary>
		/// Weak references, so registering doesn't keep a listener alive; dead entries are pruned
		/// on removal and on notification.
		/// </summary>
		private static readonly List<WeakReference<INeatLocListener>> Listeners = new List<WeakReference<INeatLocListener>>();

		public static event EventHandler LanguageChanged;

		public static void AddListener(INeatLocListener listener) {
			if (listener == null) return;
			lock (ListenersGate) Listeners.Add(new WeakReference<INeatLocListener>(listener));
		}

		public static void RemoveListener(INeatLocListener listener) {
			if (listener == null) return;

			// Also drops dead references while removing the given listener.
			lock (ListenersGate) Listeners.RemoveAll(reference => !reference.TryGetTarget(out INeatLocListener target) || ReferenceEquals(target, listener));
		}

		/// <summary>
		/// A null provider installs the defaults-only fallback.
		/// </summary>
		public static void Set(ILocalizationProvider provider) {
			((NeatLocProxy)Current).Inner = provider;
		}

		public static string Get(string key) {
			string text = Current[key];
			if (text != null) return text;
			// A key with no text from the provider and none in the defaults comes back unchanged
			// as its own text.
			return NeatLocDefaults.Values.TryGetValue(key, out string fallback) ? fallback : key;
		}

		internal static void RaiseLanguageChanged() {
			NotifyListeners();
			LanguageChanged?.Invoke(null, EventArgs.Empty);
		}

		private static void NotifyListeners() {
			List<INeatLocListener> alive;

			lock (ListenersGate) {
				//копируем и выкидываем мертвые ссылки - сами обходы без блокировки, слушатели зовут Get
				alive = new List<INeatLocListener>(Listeners.Count);
				Listeners.RemoveAll(reference => {
					if (!reference.TryGetTarget(out INeatLocListener target)) return true;
					alive.Add(target);
					return false;
				});
			}

			// An exception from one listener is ignored, so the rest are still notified.
			foreach (INeatLocListener listener in alive) {
				try {
					listener.OnLanguageChanged();
				} catch (Exception) {
				}
			}
		}

		public static ILocalizationProvider Current { get; } = new NeatLocProxy();

		//иначе измененный провайдер подхватывал бы только те привязки, в которых есть свой
		//PropertyChanged; это проявляется при смене языка.
		private sealed class NeatLocProxy : ILocalizationProvider {
			private ILocalizationProvider _inner = new FallbackLocalizationProvider();

			public ILocalizationProvider Inner {
				get => _inner;
				set {
					if (_inner != null) _inner.PropertyChanged -= OnInnerPropertyChanged;

					_inner = value ?? new FallbackLocalizationProvider();
					_inner.PropertyChanged += OnInnerPropertyChanged;

					// "Item[]" tells WPF bindings on the indexer to re-read every key.
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
					RaiseLanguageChanged();
				}
			}

			public event PropertyChangedEventHandler PropertyChanged;

			public string this[string key] => _inner[key];

			private void OnInnerPropertyChanged(object sender, PropertyChangedEventArgs e) {
				PropertyChanged?.Invoke(this, e);
				// Only an indexer-wide change counts as a language change; other property names
				// are only forwarded.
				if (e.PropertyName == "Item[]") RaiseLanguageChanged();
			}
		}

		private sealed class FallbackLocalizationProvider : ILocalizationProvider {
			public event PropertyChangedEventHandler PropertyChanged;

			/// <summary>
			/// Never raises PropertyChanged; answers from the built-in defaults or with the key
			/// itself.
			/// </summary>
			public string this[string key] => NeatLocDefaults.Values.TryGetValue(key, out string value) ? value : key;
		}
	}
}
