/*
 * Base view model for a tabbed main window with tray support. It restores saved geometry into the
 * window at init, saves it back and disposes the tray icon on close, and composes Title from the
 * selected tab and AppName. Closing with CloseToTray set only hides the window, unless Close()
 * marked the close as real; otherwise it uses the same two-pass async confirmation as
 * PlainWindowViewModel. OnMainWindowInit must run before the window closes, because the close
 * handlers read _window.
 */
using GalaSoft.MvvmLight;
using NeatView.Controls.TabsControl;
using NeatView.Misc;
using NeatView.Views;
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NeatView.ViewModels
{
    public abstract class TabbedWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Set only by Close(), so the Closing handler skips the hide-to-tray path.
        /// </summary>
        private bool _closeNow;
        /// <summary>
        /// True once ShouldCancelClosingAsync has allowed the close, so the next Closing event
        /// passes through.
        /// </summary>
        private bool _closeConfirmed;
        /// <summary>
        /// Updated by TabSelectedCommand and read by Title.
        /// </summary>
        private DialogViewModel _currentTab;
        private TabbedWindow _window;

        /// <summary>
        /// The app icon.
        /// </summary>
        /// <remarks>
        /// Note that you need multiple sizes like 16px, 32px and 48px so that the icon properly scales everywhere on the
        /// system. As such only building a .ico containing multiple sizes will be sufficient. Using
        /// <see cref="BitmapImage"/> will get you a blurry icon on both the tray (if enabled) and especially in the taskbar.
        /// </remarks>
        public abstract BitmapFrame Icon { get; }

        public abstract ImageSource TrayIcon { get; }

        public abstract ContextMenu TrayContextMenu { get; }

        public abstract BitmapImage Logo { get; }

        public abstract IEnumerable MainMenuItems { get; set; }

        public abstract string AppName { get; }

        protected TabbedWindowViewModel()
        {
            NeatLoc.LanguageChanged += (_, _) =>
            {
                // Title is recomposed from other values, so it is raised explicitly to make
                // bindings read it again.
                RaisePropertyChanged(() => Title);
                OnLanguageChanged();
            };
        }

        public ICommand LoadedCommand => new DelegateCommand<RoutedEventArgs>(OnMainWindowLoadedPr);

        public ICommand TabSelectedCommand => new DelegateCommand<DialogViewModel>(OnTabSelected);

        public ICommand ClosedCommand => new DelegateCommand(OnMainWindowClosedPr);

        public ICommand TrayItemDoubleClickCommand => new DelegateCommand(OnTrayIconDoubleClick);

        /// <summary>
        /// Null until OnMainWindowInit has stored the window.
        /// </summary>
        public ChromeTabControl TabControl => _window?.TabControl;

        public virtual double Width { get; set; }

        public virtual bool IsMaximized { get; set; }

        public virtual bool CloseToTray { get; set; }

        public virtual double Height { get; set; }

        public virtual double Left { get; set; }

        public virtual double Top { get; set; }

        public string Title
        {
            get
            {
                // With no tab selected, or a tab without a title, Title is just AppName. Otherwise
                // a tab "General" in app "Foo" gives "General - Foo".
                if (_currentTab?.Title == null)
                {
                    return AppName;
                }

                return _currentTab.Title + " - " + AppName;
            }
        }

        public TabbedWindow Window => _window;

        private void OnMainWindowLoadedPr(RoutedEventArgs obj)
        {
            OnMainWindowLoaded(obj);
        }

        private void OnMainWindowClosedPr()
        {
            // Size and position are saved only in Normal state; maximized or minimized closes keep
            // the previously saved values.
            if (_window.WindowState == WindowState.Normal)
            {
                Width = _window.Width;
                Height = _window.Height;
                Top = _window.Top;
                Left = _window.Left;
            }
            
            IsMaximized = _window.WindowState == WindowState.Maximized;


            if (_window.TrayIcon != null)
            {
                // The tray icon is cleared, hidden and disposed before the subclass hook runs.
                _window.TrayIcon.Icon = null;
                _window.TrayIcon.Visibility = Visibility.Collapsed;
                _window.TrayIcon.Dispose();
            }

            OnMainWindowClosed();
        }

        public void Close()
        {
            _closeNow = true;
            // Marks the close as real so CloseToTray is skipped; the confirmation check still
            // runs.
            Window.Close();
        }

        protected virtual Task<bool> ShouldCancelClosingAsync()
        {
            return Task.FromResult(false);
        }

        protected virtual void OnMainWindowClosing(CancelEventArgs obj)
        {
        }

        protected virtual void OnMainWindowLoaded(RoutedEventArgs obj)
        {
        }

        protected virtual void OnMainWindowClosed()
        {
        }

        protected virtual void OnLanguageChanged()
        {
        }

        private void OnTrayIconDoubleClick()
        {
            // Toggles based on the application's MainWindow, not on _window.
            if (Application.Current.MainWindow.Visibility == Visibility.Visible)
            {
                HideWindow();
            }
            else
            {
                ShowWindow();
            }
        }

        internal void OnMainWindowInit(TabbedWindow mainWindow)
        {
            _window = mainWindow;
            if (IsMaximized)
            {
                _window.WindowState = WindowState.Maximized;
            }
            else
            {
                // Unlike PlainWindowViewModel, all four values are copied as they are, with no
                // check for zero and no startup-location change.
                _window.WindowState = WindowState.Normal;
                _window.Width = Width;
                _window.Height = Height;
                _window.Left = Left;
                _window.Top = Top;
            }
            _window.Closing += WindowOnClosing;
            EventManager.RegisterClassHandler(typeof(FrameworkElement), UIElement.GotFocusEvent, new RoutedEventHandler(RemoveFocusVisual));
        }

        private void WindowOnClosing(object sender, CancelEventArgs e)
        {
            // Hiding to the tray cancels the close without running the confirmation check or any
            // closing hooks.
            if (CloseToTray && !_closeNow)
            {
                e.Cancel = true;
                HideWindow();
            }
            else
            {
                if (_closeConfirmed)
                {
                    OnMainWindowClosing(e);
                    return;
                }

                // A Closing handler cannot await, so the close is cancelled now and retried from
                // CheckAndCloseAsync.
                e.Cancel = true;
                _ = CheckAndCloseAsync();
            }
        }

        private async Task CheckAndCloseAsync()
        {
            try
            {
                if (!await ShouldCancelClosingAsync())
                {
                    // Set before Close so the Closing event this raises passes through to
                    // OnMainWindowClosing.
                    _closeConfirmed = true;

                    // The code after the await may resume off the UI thread, so Close is
                    // marshalled to the dispatcher.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        _window?.Close();
                    });
                }
            }
            catch
            {
                // If the check throws, the window stays open and the next close attempt asks
                // again.
                _closeConfirmed = false;
            }
        }
        

        private void RemoveFocusVisual(object sender, RoutedEventArgs e)
        {
            // Remove the focus indicator - even from the elements that set "BasedOn" focus styles.
            if (sender is FrameworkElement { FocusVisualStyle: not null } fe)
            { 
              fe.FocusVisualStyle = null;
            }
        }

        public void HideWindow()
        {
            var wnd = Application.Current.MainWindow;

            if (wnd == null) return;

            // The window is collapsed, not closed, so ShowWindow can bring it back with its state
            // intact.
            wnd.ShowInTaskbar = false;
            wnd.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// async void cannot be awaited, so callers return before a minimized window is restored.
        /// </summary>
        public async void ShowWindow()
        {
            var wnd = Application.Current.MainWindow;

            if (wnd == null) return;

            wnd.ShowInTaskbar = true;
            wnd.Visibility = Visibility.Visible;
            wnd.Focus();
            wnd.Activate();
            wnd.BringIntoView();
            if (wnd.WindowState == WindowState.Minimized)
            {
                // The change from Minimized to Normal happens 200 ms after the window is made
                // visible and activated.
                await Task.Delay(200);
                wnd.WindowState = WindowState.Normal;
            }
        }

        private void OnTabSelected(DialogViewModel tab)
        {
            // Stored so Title can include the tab's title; a null tab makes Title fall back to
            // AppName.
            _currentTab = tab;

            RaisePropertyChanged(()=> Title);
        }
    }
}
