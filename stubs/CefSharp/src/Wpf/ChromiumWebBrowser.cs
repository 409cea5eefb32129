// Plain stand-in for CefSharp.Wpf's browser control: an empty WPF control that renders nothing.
// It reports itself initialized once it is loaded into a window, as the real control does when
// its browser is created, so the code waiting for it goes on.
using System;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control, IWebBrowser, IDisposable
    {
        private static readonly DependencyPropertyKey IsBrowserInitializedPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(IsBrowserInitialized), typeof(bool), typeof(ChromiumWebBrowser),
            new PropertyMetadata(false, (d, e) => ((ChromiumWebBrowser)d).IsBrowserInitializedChanged?.Invoke(d, e)));

        public static readonly DependencyProperty IsBrowserInitializedProperty = IsBrowserInitializedPropertyKey.DependencyProperty;

        private readonly StandInBrowser _browser = new StandInBrowser();

        public ChromiumWebBrowser()
        {
            Loaded += (sender, args) => SetValue(IsBrowserInitializedPropertyKey, true);
        }

        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;

        public bool IsBrowserInitialized => (bool)GetValue(IsBrowserInitializedProperty);

        public bool IsDisposed { get; private set; }

        public IContextMenuHandler MenuHandler { get; set; }

        /// <summary>Nothing is fetched or shown.</summary>
        public void LoadUrl(string url)
        {
            if (IsDisposed)
                throw new ObjectDisposedException(nameof(ChromiumWebBrowser));
        }

        /// <summary>Null until the control is initialized, as in CefSharp.</summary>
        public IBrowser GetBrowser() => IsBrowserInitialized && !IsDisposed ? _browser : null;

        public void Dispose() => IsDisposed = true;
    }
}
