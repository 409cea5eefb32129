/*
 * Animates a radio popup: the scene artwork slowly zooms and pans, changes of artwork crossfade,
 * and three pulse bars bounce. The view model assigned as DataContext supplies SceneImage and
 * IsPlaying. Its PropertyChanged events pick either the artwork refresh or the playback update.
 * All clocks are built once in the constructor and start paused or stopped. They run only while
 * the view model reports playing and the popup is visible.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Ixvanix.App.ViewModels.Chrome;

namespace Views
{
    public sealed partial class RadioChromePopup
    {
        private readonly ImageBrush _artImageBrush;
        /// <summary>
        /// Holds the previous artwork behind the art border while the new one fades in.
        /// </summary>
        private readonly ImageBrush _beyondRightImageBrush;
        
        private readonly AnimationClock _artScaleClock;
        private readonly AnimationClock _artOffsetClock;

        private readonly ScaleTransform _artScaleTransform = new(1,1,0.5,0.5);
        private readonly TranslateTransform _artTranslateTransform = new();

        private readonly AnimationClock[] _barClocks;

        private RadioChromeVm _radioChromeVm;
        
        public RadioChromePopup()
        {
            InitializeComponent();

            // Both brushes share one transform group, so the outgoing image keeps the same zoom
            // and pan as the incoming one.
            var transformGroup = new TransformGroup
            {
                Children = { _artScaleTransform, _artTranslateTransform }
            };

            _artImageBrush = new ImageBrush
            {
                Stretch = Stretch.UniformToFill,
                RelativeTransform = transformGroup
            };
            
            _beyondRightImageBrush = new ImageBrush
            {
                Stretch = Stretch.UniformToFill,
                RelativeTransform = transformGroup
            };
            
            var easing = new SineEase
            {
                EasingMode = EasingMode.EaseInOut
            };
            
            // The scale runs from 1.1 to 1.2 around the centre. At 1.1 the image spans -0.05 to
            // 1.05 of the area, so a pan of up to ±0.04 still covers it. Each cycle lasts 38 s and
            // the pan cycle 54 s, so the combined motion repeats every 1026 s.
            _artScaleClock = new DoubleAnimation(1.1, 1.2, TimeSpan.FromSeconds(19))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = easing
            }.CreateClock();
            
            _artOffsetClock = new DoubleAnimation(-0.04, 0.04, TimeSpan.FromSeconds(27))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = easing
            }.CreateClock();
            
            _artScaleTransform.ApplyAnimationClock(ScaleTransform.ScaleXProperty, _artScaleClock);
            _artScaleTransform.ApplyAnimationClock(ScaleTransform.ScaleYProperty, _artScaleClock);
            _artTranslateTransform.ApplyAnimationClock(TranslateTransform.XProperty, _artOffsetClock);
            
            // Paused here; UpdatePlaybackState resumes them once the view model is playing and the
            // popup is visible.
            _artScaleClock.Controller?.Pause();
            _artOffsetClock.Controller?.Pause();
            
            // The values are the seconds each bar takes to rise, and it takes the same time to
            // fall back, so the bars move out of step.
            _barClocks =
            [
                CreateBarClock(PulseBarOne, 0.52),
                CreateBarClock(PulseBarTwo, 0.40),
                CreateBarClock(PulseBarThree, 0.62)
            ];

            DataContextChanged += OnDataContextChanged;
            IsVisibleChanged += OnPlaybackVisibilityChanged;
        }

        /// <summary>
        /// The handler is detached from the previous view model first; otherwise that model's
        /// changes would keep updating this popup.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_radioChromeVm is not null)
            {
                _radioChromeVm.PropertyChanged -= OnRadioChromeVmPropertyChanged;
            }
            
            _radioChromeVm = e.NewValue as RadioChromeVm;
            
            if (_radioChromeVm is not null)
            {
                _radioChromeVm.PropertyChanged += OnRadioChromeVmPropertyChanged;
            }
            
            // A new DataContext swaps the artwork without a fade and clears the backdrop.
            OnRadioChromeVmPropertyChanged(false);
            UpdatePlaybackState();
        }

        private void OnRadioChromeVmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(_radioChromeVm.SceneImage):
                    OnRadioChromeVmPropertyChanged(true);
                    break;

                case nameof(_radioChromeVm.IsPlaying):
                    UpdatePlaybackState();
                    break;
            }
        }

        /// <summary>
        /// With fade, the image that was showing moves to the backdrop and the new one fades in
        /// above it from opacity 0 over 450 ms. Without fade, the backdrop is cleared and no
        /// animation runs.
        /// </summary>
        private void OnRadioChromeVmPropertyChanged(bool fade)
        {
            _beyondRightImageBrush.ImageSource = fade ? _artImageBrush.ImageSource : null;
            
            BackdropBorder.Background = _beyondRightImageBrush.ImageSource is not null
                ? _beyondRightImageBrush
                : null;
            
            _artImageBrush.ImageSource = _radioChromeVm?.SceneImage;
            
            if (_artImageBrush.ImageSource is not null)
            {
                ArtBorder.Background = _artImageBrush;
            }
            else
            {
                // A null image falls back to the "RadioNoArtBrush" resource, set as a resource
                // reference so it updates if the resource changes.
                ArtBorder.SetResourceReference(Border.BackgroundProperty, "RadioNoArtBrush");
            }

            if (!fade)
            {
                return;
            }
            
            ArtBorder.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(450))
            {
                EasingFunction = new QuadraticEase
                {
                    EasingMode = EasingMode.EaseOut
                },
            });
        }

        private void UpdatePlaybackState()
        {
            // A null view model counts as not playing.
            var playing = _radioChromeVm?.IsPlaying == true && IsVisible;

            foreach (var clock in new[] { _artScaleClock, _artOffsetClock })
            {
                if (clock.Controller is null)
                {
                    continue;
                }

                if (playing)
                {
                    // Resume and Pause keep the zoom and pan position, so the motion continues
                    // from where it stopped.
                    clock.Controller.Resume();
                }
                else
                {
                    clock.Controller.Pause();
                }
            }

            foreach (var clock in _barClocks)
            {
                if (clock.Controller is null)
                {
                    continue;
                }

                if (playing)
                {
                    // Begin starts the bars from their low point. Stop removes the animated value,
                    // so each bar drops back to its base ScaleY of 0.3.
                    clock.Controller.Begin();
                }
                else
                {
                    clock.Controller.Stop();
                }
            }
        }

        private static AnimationClock CreateBarClock(UIElement element, double seconds)
        {
            var transform = new ScaleTransform(1, 0.3);
            // Replaces any RenderTransform the element already has.
            element.RenderTransform = transform;

            var clock = new DoubleAnimation(0.3, 1, TimeSpan.FromSeconds(seconds))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase
                {
                    EasingMode = EasingMode.EaseInOut
                }
            }.CreateClock();

            transform.ApplyAnimationClock(ScaleTransform.ScaleYProperty, clock);
            // Stopped right away, so each bar rests at 0.3 until playback starts.
            clock.Controller?.Stop();
            return clock;
        }

        /// <summary>
        /// Hiding the popup pauses every animation, and showing it restarts them if the view model
        /// is still playing.
        /// </summary>
        private void OnPlaybackVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdatePlaybackState();
        }
    }
}
