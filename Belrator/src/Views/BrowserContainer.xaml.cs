/*
 * Hosts a Chromium browser that is created only after CEF, and also the server when ServerRequired
 * is set, report ready, and exposes a task that tells callers whether that setup worked. The first
 * Loaded event may show a busy overlay, awaits Global's readiness checks and then adds the browser
 * to BrowserHost. A failure at any step shows ErrorText and completes the task with false. When
 * the browser reports it is initialized, spellcheck preferences are queued on the CEF UI thread
 * and the task completes with true.
 */
using Ixvanix.Common.Misc;
using CefSharp;
using CefSharp.Wpf;
using System;
using System.Threading.Tasks;
using System.Windows;
using Views;

namespace Views
{
    public sealed partial class BrowserContainer : System.Windows.Controls.UserControl, System.IDisposable
    {
        /// <summary>
        /// Only the first result counts because TrySetResult ignores later calls, so every caller
        /// of WaitForInitializationAsync sees a single outcome.
        /// </summary>
        private readonly TaskCompletionSource<bool> initializationSource = new TaskCompletionSource<bool>();
        /// <summary>
        /// WPF raises Loaded again each time the control re-enters a loaded tree; this flag keeps a
        /// second browser from being created.
        /// </summary>
        private bool loadStarted;
        /// <summary>
        /// Null until CreateBrowser runs, so GetChromiumBrowser returns null before then and
        /// Dispose skips it.
        /// </summary>
        private ChromiumWebBrowser browser;

        /// <summary>
        /// Defaults to false; when true, OnLoaded also awaits Global.WaitForServer before the
        /// browser is created.
        /// </summary>
        public static readonly DependencyProperty ServerRequiredProperty = DependencyProperty.Register("ServerRequired", typeof(bool), typeof(BrowserContainer), new PropertyMetadata(false));
        public static readonly DependencyProperty ShowBusyProperty = DependencyProperty.Register("ShowBusy", typeof(bool), typeof(BrowserContainer), new PropertyMetadata(true));
        public bool ServerRequired
        {
            get
            {
                return (bool)GetValue(ServerRequiredProperty);
            }
            set
            {
                SetValue(ServerRequiredProperty, value);
            }
        }

        public bool ShowBusy
        {
            get
            {
                return (bool)GetValue(ShowBusyProperty);
            }
            set
            {
                SetValue(ShowBusyProperty, value);
            }
        }

        public BrowserContainer()
        {
            InitializeComponent();
            Loaded += new RoutedEventHandler(OnLoaded);
        }

        /// <summary>
        /// An async void handler can't pass exceptions to a caller, so every failure is caught
        /// below and reported through ShowError.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs args)
        {
            if (loadStarted)
            {
                return;
            }

            loadStarted = true;

            NeatView.ViewModels.BusyDialogViewModel busyDialogViewModel = null;

            try
            {
                // The overlay appears only while CEF is still starting, so a control loaded after
                // CEF is ready shows no busy dialog.
                if (!Global.CefInitialized && ShowBusy)
                {
                    busyDialogViewModel = new NeatView.ViewModels.BusyDialogViewModel();
                    DialogOverlay.ShowDialog(busyDialogViewModel);
                }

                // A false result means CEF failed without throwing; the generic restart message is
                // shown.
                if (!await Global.WaitForCef())
                {
                    ShowError("CEF initialization failed. Please restart the app.");
                    return;
                }

                if (ServerRequired)
                {
                    // Server failures get their own message with the exception text instead of
                    // falling through to the outer catch's CEF message.
                    try
                    {
                        await Global.WaitForServer();
                    }
                    catch (System.Exception ex2)
                    {
                        ShowError("Server initialization failed: " + ex2.Message);
                        return;
                    }
                }

                CreateBrowser();
            }
            catch (System.Exception ex)
            {
                // The exception's own text is shown only when Global.CefNotFound is set; any other
                // failure gets the generic restart message.
                string message = (Global.CefNotFound ? ex.Message : "CEF initialization failed. Please restart the app.");
                ShowError(message);
            }
            finally
            {
                // This runs on every path, including the early returns after ShowError, so the
                // overlay is closed; it is null when no overlay was shown.
                busyDialogViewModel?.Close(true);
            }
        }

        /// <summary>
        /// Completing the task with false here keeps awaiting callers from waiting forever after a
        /// failure.
        /// </summary>
        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
            initializationSource.TrySetResult(false);
        }

        private void CreateBrowser()
        {
            browser = new ChromiumWebBrowser();
            browser.MenuHandler = new SpellcheckContextMenuHandler();

            browser.IsBrowserInitializedChanged += new DependencyPropertyChangedEventHandler(OnBrowserInitializedChanged);
            BrowserHost.Children.Add(browser);
        }

        /// <summary>
        /// The event also fires on changes to false; only the change to true is acted on, and the
        /// handler is removed so configuration runs once.
        /// </summary>
        private void OnBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            if (browser.IsBrowserInitialized)
            {
                browser.IsBrowserInitializedChanged -= new DependencyPropertyChangedEventHandler(OnBrowserInitializedChanged);
                ConfigureRequestContext();
                initializationSource.TrySetResult(true);
            }
        }

        private void ConfigureRequestContext()
        {
            try
            {
                RequestContextHolder holder = new RequestContextHolder();
                // If the browser or host isn't available yet, the chain gives null and
                // configuration is skipped; the task still completes with true afterwards.
                holder.RequestContext = browser.GetBrowser()?.GetHost()?.RequestContext;
                if (holder.RequestContext == null)
                {
                    return;
                }

                // CefSharp requires SetPreference to be called on the CEF UI thread. The holder
                // carries the context into that delegate, and the returned task is discarded, so
                // errors inside Configure aren't caught here.
                _ = CefSharp.Cef.UIThreadTaskFactory.StartNew(new Action(holder.Configure));
            }
            catch
            {
            }
        }

        public ChromiumWebBrowser GetChromiumBrowser()
        {
            return browser;
        }

        /// <summary>
        /// Returns the same task on every call, whether it is still pending or already completed.
        /// </summary>
        public Task<bool> WaitForInitializationAsync()
        {
            return initializationSource.Task;
        }

        /// <summary>
        /// Only the browser is disposed, and any exception during disposal is swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                ChromiumWebBrowser chromiumWebBrowser = browser;
                if (chromiumWebBrowser != null)
                {
                    chromiumWebBrowser.Dispose();
                }
            }
            catch (System.Exception)
            {
            }
        }

        private sealed partial class RequestContextHolder
        {
            public IRequestContext RequestContext;
        }

        private sealed partial class RequestContextHolder
        {
            /// <summary>
            /// Turns on the spellchecker with the dictionaries of the app's language.
            /// </summary>
            public void Configure()
            {
                // The out parameter receives CEF's error text and the bool result is ignored, so a
                // rejected preference fails silently.
                RequestContext.SetPreference("browser.enable_spellchecking", true, out _);
                RequestContext.SetPreference("spellcheck.dictionaries", new System.Collections.Generic.List<string>(CefHelper.GetLocales()), out _);
            }
        }
    }
}
