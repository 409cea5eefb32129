/*
 * Base view model for a single-window app. It copies saved size, position and maximized state into
 * the window at init and reads them back when the window closes. Closing takes two passes: the
 * first Closing event is cancelled while the async ShouldCancelClosingAsync check runs; if that
 * check allows it, the window is closed again and the second pass reaches OnMainWindowClosing.
 * OnMainWindowInit must run before the window closes, because the close handlers read _window.
 */
using GalaSoft.MvvmLight;
using NeatView.Misc;
using NeatView.Views;
using System;
using System.Collections;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace NeatView.ViewModels
{
    public abstract class PlainWindowViewModel : ViewModelBase
    {
        private bool _closeNow;
        private bool _closeConfirmed;
        private PlainWindow _window;

        protected PlainWindowViewModel()
        {
            // Subclasses react to language changes through OnLanguageChanged; unlike
            // TabbedWindowViewModel, Title is not re-raised here.
            NeatLoc.LanguageChanged += (_, _) =>
            {
                OnLanguageChanged();
            };
        }

        public virtual string Title => AppName;

        /// <summary>
        /// The geometry properties are read in OnMainWindowInit and written back in
        /// OnMainWindowClosedPr.
        /// </summary>
        public virtual double Width { get; set; }

        public virtual double Height { get; set; }

        public virtual double Left { get; set; }

        public virtual double Top { get; set; }

        public virtual bool IsMaximized { get; set; }

        public abstract IEnumerable MainMenuItems { get; set; }

        public abstract string AppName { get; }

        public System.Windows.Input.ICommand LoadedCommand => new DelegateCommand<RoutedEventArgs>(OnMainWindowLoadedPr);

        public System.Windows.Input.ICommand ClosedCommand => new DelegateCommand(OnMainWindowClosedPr);

        public PlainWindow Window => _window;

        internal void OnMainWindowInit(PlainWindow window)
        {
            _window = window;
            if (IsMaximized)
            {
                _window.WindowState = WindowState.Maximized;
            }
            else
            {
                _window.WindowState = WindowState.Normal;
                // A width or height of zero or less counts as "no saved value", so the window
                // keeps its own size.
                if (Width > 0)
                {
                    _window.Width = Width;
                }
                if (Height > 0)
                {
                    _window.Height = Height;
                }
                // The position is applied only if either coordinate is positive. For example Left
                // -1200 and Top -5 are ignored, while Left -1200 and Top 100 are applied.
                if (Left > 0 || Top > 0)
                {
                    _window.Left = Left;
                    _window.Top = Top;
                    // Without Manual, a startup location such as CenterScreen would override the
                    // Left and Top just set.
                    _window.WindowStartupLocation = WindowStartupLocation.Manual;
                }
            }
            _window.Closing += WindowOnClosing;
            // A class handler covers every FrameworkElement in the process, not just this window,
            // and each call adds another registration.
            EventManager.RegisterClassHandler(typeof(FrameworkElement), UIElement.GotFocusEvent, new RoutedEventHandler(RemoveFocusVisual));
        }

        private void OnMainWindowLoadedPr(RoutedEventArgs obj)
        {
            OnMainWindowLoaded(obj);
        }

        private void OnMainWindowClosedPr()
        {
            // Size and position are saved only in Normal state; after a maximized or minimized
            // close, the values from the last normal session are kept.
            if (_window.WindowState == WindowState.Normal)
            {
                Width = _window.Width;
                Height = _window.Height;
                Top = _window.Top;
                Left = _window.Left;
            }

            // A minimized window is saved as not maximized, so the next start opens in Normal
            // state.
            IsMaximized = _window.WindowState == WindowState.Maximized;

            OnMainWindowClosed();
        }

        private void WindowOnClosing(object sender, CancelEventArgs e)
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

        private async Task CheckAndCloseAsync()
        {
            try
            {
                if (!await ShouldCancelClosingAsync())
                {
                    // The flag is set before Close so the Closing event this raises passes
                    // straight through to OnMainWindowClosing.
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

        public void Close()
        {
            _closeNow = true;
            // Still goes through WindowOnClosing, so the confirmation check applies here as well.
            _window?.Close();
        }

        protected virtual Task<bool> ShouldCancelClosingAsync()
        {
            // By default closing is never cancelled, so the second pass follows right away.
            return Task.FromResult(false);
        }

        protected virtual void OnMainWindowLoaded(RoutedEventArgs obj)
        {
        }

        protected virtual void OnMainWindowClosing(CancelEventArgs obj)
        {
        }

        protected virtual void OnMainWindowClosed()
        {
        }

        protected virtual void OnLanguageChanged()
        {
        }

        private void RemoveFocusVisual(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { FocusVisualStyle: not null } fe)
            {
                fe.FocusVisualStyle = null;
            }
        }
    }
}
