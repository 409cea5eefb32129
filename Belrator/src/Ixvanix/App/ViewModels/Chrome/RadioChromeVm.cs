/*
 * Drives a radio overlay. OnBuiltUp loads the radio settings, restores the saved station and
 * volume, hooks player errors and prepares a two-minute background timer. Commands toggle playback
 * or step through the fixed station catalog, writing the chosen key and volume back into the
 * settings object. Each connection attempt gets its own CancellationTokenSource: a newer attempt
 * cancels the older one, and results that arrive late are dropped by comparing against the current
 * source. Changes to State raise the derived properties and start or stop the timer, so
 * backgrounds rotate only while playing. Most members use _settings or _sceneTimer, so OnBuiltUp
 * has to run first.
 */
using Ixvanix.Common;
using Ixvanix.Common.Localization;
using Ixvanix.Models.Settings;
using GalaSoft.MvvmLight;
using Microsoft.Extensions.Logging;
using NeatView.Misc;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Views;

namespace Ixvanix.App.ViewModels.Chrome
{
    /// <summary>
    /// The radio opened from the chrome: one overlay holding a rotating background
    /// image, the now-playing row, the station choice and the volume.
    /// </summary>
    public class RadioChromeVm : ViewModelBase, IBuildUpInitialize
    {
        /// <summary>
        /// One player serves the view model's whole lifetime; OnBuiltUp disposes it when the
        /// application exits.
        /// </summary>
        private readonly AudioPlayer _audio = new AudioPlayer();

        /// <summary>
        /// Source for the newest connection attempt. StartPlaybackAsync compares its own local
        /// source with this field to tell whether it is still the current attempt.
        /// </summary>
        private CancellationTokenSource _connection;
        /// <summary>
        /// Created on the first UpdateOverlay call and reused after that; later calls change only
        /// its margin and visibility.
        /// </summary>
        private RadioChromePopup _overlay;

        private SettingsRadio _settings;
        /// <summary>
        /// Kept in range by the fallback in OnBuiltUp and the wrap-around arithmetic in Switch.
        /// </summary>
        private int _stationIndex;
        private bool _open;
        private ConnectionState _state;
        private bool _progressVisible;
        private DateTime _progressStartedUtc = DateTime.MinValue;
        /// <summary>
        /// Index into BackgroundImages.BackgroundImagePaths. It starts at a random value and
        /// advances by one per scene change, wrapping at the end.
        /// </summary>
        private int _sceneIndex;

        private DispatcherTimer _sceneTimer;

        /// <summary>
        /// Path of the image held in _scene; together they form the one-entry cache used by Scene.
        /// </summary>
        private string _scenePath;
        private ImageSource _scene;

        public ISettingService SettingsService { get; set; }

        public ILogger<RadioChromeVm> Logger { get; set; }

        /// <summary>
        /// The chrome icon the overlay is aligned to, right edge to right edge.
        /// </summary>
        public FrameworkElement Anchor { get; set; }

        /// <summary>
        /// The whole fixed list of stations.
        /// </summary>
        internal IReadOnlyList<KeyedItem> GetStations()
        {
            return RadioStationCatalog.Stations;
        }

        /// <summary>
        /// The current station.
        /// </summary>
        internal KeyedItem CurrentStation()
        {
            return GetStations()[_stationIndex];
        }

        public string StationName => CurrentStation().Name;

        /// <summary>
        /// Each station carries its genre, stream address and site address in its first, second and
        /// third extras.
        /// </summary>
        public string StationGenre => CurrentStation().GetFirstExtra();

        /// <summary>
        /// The current background image.
        /// </summary>
        public ImageSource SceneImage
        {
            get
            {
                // Reading this can decode an image, but only when the index points at a new path;
                // repeated reads get the cached image.
                return Scene(BackgroundImages.BackgroundImagePaths[_sceneIndex]);
            }
        }

        /// <summary>
        /// Whether switching stations is even offered.
        /// </summary>
        public bool HasStationChoice => GetStations().Count > 1;

        /// <summary>
        /// One entry per station, true for the current one — bound by position.
        /// </summary>
        public IReadOnlyList<bool> StationDots => GetStations().Select(IsCurrent).ToArray();

        /// <summary>
        /// Whether the overlay is shown.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return _open;
            }

            set
            {
                // Setting the same value is ignored, so UpdateOverlay runs only on a real change.
                if (value == _open)
                {
                    return;
                }

                _open = value;
                RaisePropertyChanged(nameof(IsOpen));
                UpdateOverlay();
            }
        }

        public ConnectionState State
        {
            get
            {
                return _state;
            }
            private set
            {
                if (value == _state)
                {
                    return;
                }

                _state = value;
                RaisePropertyChanged(nameof(State));
                // IsPlaying, IsActive and StatusText all depend on State, so each is raised here.
                // UpdateSceneTimer then ties the background rotation to the new state.
                RaisePropertyChanged(nameof(IsPlaying));
                RaisePropertyChanged(nameof(IsActive));
                RaisePropertyChanged(nameof(StatusText));
                UpdateSceneTimer();
            }
        }

        /// <summary>
        /// Whether the station is playing.
        /// </summary>
        public bool IsPlaying
        {
            get
            {
                return State == ConnectionState.Playing;
            }
        }

        public bool IsActive
        {
            get
            {
                // Connecting counts as active, so a press while connecting stops the attempt
                // instead of starting a second one.
                return State == ConnectionState.Playing || State == ConnectionState.Connecting;
            }
        }

        public string StatusText
        {
            get
            {
                switch (State)
                {
                    case ConnectionState.Connecting:
                        return Loc.Get("Radio.Status.Connecting");
                    case ConnectionState.Playing:
                        return Loc.Get("Radio.Status.Live");
                    case ConnectionState.Failed:
                        return Loc.Get("Radio.Status.Failed");
                    default:
                        return Loc.Get("Radio.Status.Ready");
                }
            }
        }

        /// <summary>
        /// The volume slider's value in percent, applied to the player and kept
        /// in the settings.
        /// </summary>
        public double Volume
        {
            get
            {
                // Until OnBuiltUp has loaded the settings, the slider shows 60.
                return _settings?.Volume ?? 60;
            }

            set
            {
                // The value is clamped to 0..100, then rounded: 120.4 becomes 100 and 33.6 becomes
                // 34. Nothing changes before the settings load, or when the rounded value equals
                // the stored one.
                var percent = (int)Math.Round(Math.Max(0, Math.Min(100, value)));
                if ((_settings == null) || (percent == _settings.Volume))
                {
                    return;
                }

                _settings.Volume = percent;
                _audio.Volume = GainFor(percent);
                RaisePropertyChanged(nameof(Volume));
            }
        }

        public ICommand PlayPauseCommand
        {
            get
            {
                // Each read of the property builds a new command object.
                return new DelegateCommand(TogglePlayback);
            }
        }

        public ICommand NextStationCommand
        {
            get
            {
                return new DelegateCommand(NextStation);
            }
        }

        public ICommand PreviousStationCommand
        {
            get
            {
                return new DelegateCommand(PreviousStation);
            }
        }

        public ICommand OpenStationSiteCommand
        {
            get
            {
                return new DelegateCommand(OpenStationSite);
            }
        }

        public void OnBuiltUp()
        {
            _settings = SettingsService.GetSettings<SettingsRadio>();

            var saved = StationIndexOf(_settings.StationKey);
            // A saved key that is unknown or missing gives -1, which falls back to the first
            // station.
            _stationIndex = (saved < 0) ? 0 : saved;
            _audio.Volume = GainFor(_settings.Volume);
            _audio.AddErrorHandler(OnPlaybackError);
            // Next(count) gives 0..count-1, so the first background is any one of the images.
            _sceneIndex = new Random().Next(BackgroundImages.BackgroundImagePaths.Count);
            // The timer starts out stopped; UpdateSceneTimer starts it only once State becomes
            // Playing.
            _sceneTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
            _sceneTimer.Tick += (sender, e) => NextScene();

            if (Application.Current != null)
            {
                Application.Current.Exit += (sender, e) => _audio.Dispose();
            }
        }

        private void TogglePlayback()
        {
            if (IsActive)
            {
                StopPlayback();
            }
            else
            {
                // The task is not awaited; StartPlaybackAsync catches its own exceptions and
                // reports the outcome through State.
                _ = StartPlaybackAsync();
            }
        }

        private void Switch(int direction)
        {
            // Adding Count before the modulo keeps the result non-negative: with 4 stations, index
            // 0 and direction -1 give (0 - 1 + 4) % 4 = 3.
            _stationIndex = (_stationIndex + direction + GetStations().Count) % GetStations().Count;
            _settings.StationKey = CurrentStation().Key;
            RaisePropertyChanged(nameof(StationName));
            RaisePropertyChanged(nameof(StationGenre));
            RaisePropertyChanged(nameof(StationDots));
            // Each switch also shows the next background, and restarts the interval if the timer
            // is running.
            NextScene();

            if (IsActive)
            {
                // A station that is playing or connecting is replaced by the new one;
                // StartPlaybackAsync cancels the old connection itself.
                _ = StartPlaybackAsync();
            }
            else
            {
                // When nothing is active, a Failed status is reset to Ready, so the old station's
                // failure does not show under the new one.
                State = ConnectionState.Ready;
            }
        }

        private async Task StartPlaybackAsync()
        {
            // The previous attempt is cancelled and this one made current before any await, so
            // that a later call can in turn supersede it.
            _connection?.Cancel();
            var connection = new CancellationTokenSource();
            _connection = connection;
            // The station is captured now, so the warning names the station actually being opened
            // even if the user switches during the await.
            var station = CurrentStation();
            State = ConnectionState.Connecting;

            try
            {
                await _audio.PlayAsync(station.GetSecondExtra(), connection.Token);
                // A newer StartPlaybackAsync replaced the source while this one awaited. The
                // outcome belongs to that attempt, so this one leaves State alone.
                if (connection != _connection)
                {
                    return;
                }

                _progressStartedUtc = DateTime.UtcNow;
                State = ConnectionState.Playing;
            }
            catch (OperationCanceledException)
            {
                // Switching stations cancels the old connection; whatever is left
                // of it is not an error.
            }
            catch (Exception e)
            {
                // A failure from a superseded attempt is likewise neither logged nor shown.
                if (connection != _connection)
                {
                    return;
                }

                Logger?.LogWarning(e, "Radio: could not open {Station}", station.Key);
                State = ConnectionState.Failed;
            }
        }

        private void StopPlayback()
        {
            // Cancelling stops a connection still in progress, and Stop ends audio that is already
            // playing.
            _connection?.Cancel();
            _audio.Stop();
            _progressVisible = false;
            State = ConnectionState.Ready;
        }

        private void OnPlaybackError(object sender, Exception reason)
        {
            // A playback error ends in the same stop as a user stop, so State goes back to Ready,
            // not Failed.
            GuiUtils.Invoke(StopPlayback, true);
        }

        private void OpenStationSite()
        {
            try
            {
                // Failures to launch the station site are only logged; the overlay stays as it is.
                Process.Start(CurrentStation().GetThirdExtra());
            }
            catch (Exception e)
            {
                Logger?.LogWarning(e, "Radio: could not open {Url}", CurrentStation().GetThirdExtra());
            }
        }

        private void UpdateOverlay()
        {
            var overlay = PopupService.GetOverlay();

            if (_overlay == null)
            {
                // Built collapsed, added once to the shared overlay host, and subscribed to
                // ClosedAll once, since _overlay is never cleared.
                _overlay = new RadioChromePopup { Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, DataContext = this };
                overlay.Add(_overlay);
                overlay.ClosedAll += OverlayClosedAll;
            }

            if (IsOpen)
            {
                // The margin is recomputed on each open because the anchor's position can change;
                // the top offset stays fixed at 15.
                _overlay.Margin = new Thickness(0, 15, OverlayRightOffset(overlay), 0);
                overlay.HideAll(_overlay);
                _overlay.Visibility = Visibility.Visible;
                overlay.ShowClosingBorder();
            }
            else
            {
                // Hidden, unlike the initial Collapsed state, keeps the popup's layout space while
                // it is not shown.
                _overlay.Visibility = Visibility.Hidden;
                overlay.HideClosingBorder();
            }
        }

        /// <summary>
        /// The right margin that lines the overlay's right edge up with the anchor
        /// icon's right edge; a fixed offset when the anchor cannot be measured.
        /// </summary>
        private double OverlayRightOffset(FrameworkElement overlay)
        {
            if ((Anchor == null) || !Anchor.IsVisible || (overlay.ActualWidth <= 0))
            {
                // Without a visible anchor, or before the host has a width, the fixed margin of
                // 300 is used.
                return 300;
            }

            try
            {
                var iconRight = Anchor.TranslatePoint(new Point(Anchor.ActualWidth, 0), overlay).X;
                // Example: a host 1200 wide with the icon's right edge at x=1150 gives a margin of
                // 50; the result is never below 10.
                return Math.Max(10, overlay.ActualWidth - iconRight);
            }
            catch (InvalidOperationException)
            {
                // No visual connection between the two: the fixed offset stands in.
                return 300;
            }
        }

        // Closing any other page closes this one too.
        private void OverlayClosedAll(object sender, UIElement closed)
        {
            // A ClosedAll raised for this overlay itself is ignored, so IsOpen is left untouched
            // in that case.
            if (closed == _overlay)
            {
                return;
            }
            IsOpen = false;
        }

        private void NextScene()
        {
            _sceneIndex = (_sceneIndex + 1) % BackgroundImages.BackgroundImagePaths.Count;
            RaisePropertyChanged(nameof(SceneImage));

            // Restarting resets the interval, so a manual change is not followed soon after by an
            // automatic one.
            if (_sceneTimer?.IsEnabled == true)
            {
                _sceneTimer.Stop();
                _sceneTimer.Start();
            }
        }

        private void UpdateSceneTimer()
        {
            if (_sceneTimer == null)
            {
                return;
            }

            // Only Playing runs the timer; Connecting, Failed and Ready all stop it.
            if (State == ConnectionState.Playing)
            {
                if (!_sceneTimer.IsEnabled)
                {
                    _sceneTimer.Start();
                }
            }
            else
            {
                // Stopped: the current image stays up until the next start.
                _sceneTimer.Stop();
            }
        }

        // Keeps the last decoded image, so the same path is not decoded twice in a row.
        private ImageSource Scene(string path)
        {
            if (path == _scenePath)
            {
                return _scene;
            }

            _scenePath = path;
            // Cleared first, so a failed load returns null. The failed path stays recorded, so it
            // is not retried until a different path is requested.
            _scene = null;
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri($"pack://application:,,,/{path}");
                // OnLoad reads the image fully during EndInit; Freeze then makes it immutable, so
                // it can be shared across threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                _scene = image;
            }
            catch (Exception e)
            {
                Logger?.LogWarning(e, "Radio: could not load {Image}", path);
            }

            return _scene;
        }

        private int StationIndexOf(string key)
        {
            for (var i = 0; i < GetStations().Count; i++)
            {
                if (GetStations()[i].Key == key)
                {
                    return i;
                }
            }

            return -1;
        }

        private static float GainFor(int percent)
        {
            // Perceptually even steps: the player's own volume is linear gain.
            return (float)Math.Pow(percent / 100d, 2);
        }

        private bool IsCurrent(KeyedItem station, int i)
        {
            // Only the position matters; the station parameter is there to fit the indexed Select
            // overload used by StationDots.
            return i == _stationIndex;
        }

        private void NextStation()
        {
            Switch(1);
        }

        private void PreviousStation()
        {
            Switch(-1);
        }
    }
}
