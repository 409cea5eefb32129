/*
 * Adds a hover preview to a ProgressBar. With EnablePreview on, moving the mouse over the
 * template's PART_Track widens a PreviewIndicator rectangle from the current value to the pointer.
 * When MaxDuration is also set, the time at the pointer is shown in TooltipRectangle and
 * TooltipText. Leaving the bar clears the preview at once and starts a 100 ms DispatcherTimer,
 * kept per bar in the private HideTimer property, whose tick hides the tooltip unless a mouse move
 * stops the timer first. Template parts are looked up by name on each event, and a missing part
 * makes a handler return or skip that step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace NeatView.Extent
{
    public static class ProgressBarPreviewBehavior
    {
        public static readonly DependencyProperty EnablePreviewProperty =
            DependencyProperty.RegisterAttached("EnablePreview", typeof(bool), typeof(ProgressBarPreviewBehavior),
                                                  new PropertyMetadata(false, OnEnablePreviewChanged));

        /// <summary>
        /// Null means no time tooltip is shown; the preview rectangle still works.
        /// </summary>
        public static readonly DependencyProperty MaxDurationProperty =
            DependencyProperty.RegisterAttached("MaxDuration", typeof(TimeSpan?), typeof(ProgressBarPreviewBehavior),
                                                  new PropertyMetadata(null));

        /// <summary>
        /// Private per-bar storage for the hide timer, so bars do not share one timer.
        /// </summary>
        private static readonly DependencyProperty HideTimerProperty =
            DependencyProperty.RegisterAttached("HideTimer", typeof(DispatcherTimer), typeof(ProgressBarPreviewBehavior),
                                                  new PropertyMetadata(null));

        public static bool GetEnablePreview(ProgressBar obj)
                => (bool)obj.GetValue(EnablePreviewProperty);

        public static void SetEnablePreview(ProgressBar obj, bool value)
            => obj.SetValue(EnablePreviewProperty, value);

        public static TimeSpan? GetMaxDuration(ProgressBar obj)
            => (TimeSpan?)obj.GetValue(MaxDurationProperty);

        public static void SetMaxDuration(ProgressBar obj, TimeSpan? value)
            => obj.SetValue(MaxDurationProperty, value);

        private static DispatcherTimer GetHideTimer(ProgressBar obj)
            => (DispatcherTimer)obj.GetValue(HideTimerProperty);

        private static void SetHideTimer(ProgressBar obj, DispatcherTimer value)
            => obj.SetValue(HideTimerProperty, value);

        private static void OnEnablePreviewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ProgressBar progressBar)
            {
                // The callback runs only when the value actually changes, so setting true twice in
                // a row does not subscribe twice.
                if ((bool)e.NewValue)
                {
                    progressBar.MouseMove += OnProgressBarMouseMove;
                    progressBar.MouseLeave += OnProgressBarMouseLeave;
                    progressBar.Loaded += OnProgressBarLoaded;

                    var hideTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(100)
                    };
                    // The lambda captures this bar so the tick knows which bar's tooltip to hide.
                    hideTimer.Tick += (s, args) => OnHideTimerTick(progressBar);
                    SetHideTimer(progressBar, hideTimer);
                }
                else
                {
                    progressBar.MouseMove -= OnProgressBarMouseMove;
                    progressBar.MouseLeave -= OnProgressBarMouseLeave;
                    progressBar.Loaded -= OnProgressBarLoaded;

                    var hideTimer = GetHideTimer(progressBar);
                    if (hideTimer != null)
                    {
                        hideTimer.Stop();
                        hideTimer.Tick -= (s, args) => OnHideTimerTick(progressBar);
                        SetHideTimer(progressBar, null);
                    }

                    // Hide any existing tooltip when disabling preview
                    if (progressBar.Template != null)
                    {
                        // Collapses the tooltip immediately instead of waiting for a timer tick.
                        var tooltipRect = progressBar.Template.FindName("TooltipRectangle", progressBar) as Rectangle;
                        if (tooltipRect != null)
                            tooltipRect.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// Starts the tooltip collapsed once the template is in place.
        /// </summary>
        private static void OnProgressBarLoaded(object sender, RoutedEventArgs e)
        {
            var progressBar = sender as ProgressBar;
            if (progressBar?.Template == null) return;

            var tooltipRect = progressBar.Template.FindName("TooltipRectangle", progressBar) as Rectangle;
            if (tooltipRect != null)
                tooltipRect.Visibility = Visibility.Collapsed;
        }

        private static void OnProgressBarMouseMove(object sender, MouseEventArgs e)
        {
            var progressBar = sender as ProgressBar;
            if (progressBar?.Template == null) return;

            // Cancel any existing hide timer
            var hideTimer = GetHideTimer(progressBar);
            // Stopping a pending hide keeps the tooltip visible when the pointer leaves and comes
            // back within 100 ms.
            if (hideTimer != null && hideTimer.IsEnabled)
                hideTimer.Stop();

            var maxDuration = GetMaxDuration(progressBar);

            // Get the visual parts from the template
            var track = progressBar.Template.FindName("PART_Track", progressBar) as FrameworkElement;
            var previewRect = progressBar.Template.FindName("PreviewIndicator", progressBar) as Rectangle;
            var indicator = progressBar.Template.FindName("PART_Indicator", progressBar) as FrameworkElement;
            var tooltip = progressBar.Template.FindName("TooltipRectangle", progressBar) as Rectangle;
            var tooltipText = progressBar.Template.FindName("TooltipText", progressBar) as TextBlock;

            // The tooltip parts are optional; the track, preview rectangle and indicator are
            // required.
            if (track == null || previewRect == null || indicator == null) return;

            // Get mouse position relative to track
            var position = e.GetPosition(track);
            var trackWidth = track.ActualWidth;
            // A zero width, as before layout has run, would cause a division by zero below.
            if (trackWidth <= 0) return;

            // Calculate progress percentage based on mouse position on track
            double mouseProgress = Math.Max(0, Math.Min(1, position.X / trackWidth));

            // Calculate width of the preview from current value to mouse position
            double currentProgress = progressBar.Value / progressBar.Maximum;

            // Only show preview when hovering beyond current value
            if (mouseProgress > currentProgress)
            {
                // Example: X 150 on a 200-wide track gives mouse 0.75 (clamped to 0..1), and Value
                // 30 of Maximum 100 gives 0.3, so the preview is 90 wide with a left margin of 60.
                double newWidthScaled = (mouseProgress - currentProgress) * trackWidth;

                // Set preview indicator width and position
                previewRect.Width = newWidthScaled;
                previewRect.Margin = new Thickness(currentProgress * trackWidth, 0, 0, 0);
            }
            else
            {
                // When hovering at or below current value, hide preview
                previewRect.Width = 0;
                // Keep the left margin where it was to prevent jumping
            }

            // Show tooltip with time if we have max duration
            if (maxDuration.HasValue && tooltip != null && tooltipText != null)
            {
                // Example: MaxDuration 10 minutes at 0.75 gives 450 s, shown as 7:30.
                var timeEstimate = TimeSpan.FromSeconds(
                    maxDuration.Value.TotalSeconds * mouseProgress);

                var timeString = FormatTimeSpan(timeEstimate);
                tooltipText.Text = timeString;

                // Make tooltip visible before measuring
                tooltip.Visibility = Visibility.Visible;
                tooltipText.Visibility = Visibility.Visible;

                // Measure text to get its width
                tooltipText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Measuring with infinite space gives the text's natural width, which then sizes
                // the background rectangle.
                double textWidth = tooltipText.DesiredSize.Width;

                // Update tooltip width to match text
                tooltip.Width = textWidth;

                // Position tooltip above mouse position, centered on the mouse position
                double tooltipLeft = position.X - (textWidth / 2);

                // Ensure tooltip stays within the track bounds
                tooltipLeft = Math.Max(0, Math.Min(trackWidth - textWidth, tooltipLeft));

                // Example: track 200, text 40 and pointer at 190 gives 170, clamped to 160;
                // pointer at 10 gives -10, clamped to 0; text wider than the track is pinned at 0.
                Canvas.SetLeft(tooltip, tooltipLeft);
                // Text and rectangle get the same left offset so the text sits on its background.
                Canvas.SetLeft(tooltipText, tooltipLeft);
            }
            else
            {
                // Hide tooltip if not available
                if (tooltip != null)
                {
                    tooltip.Visibility = Visibility.Collapsed;
                    if (tooltipText != null)
                        tooltipText.Visibility = Visibility.Collapsed;
                }
            }
        }

        private static void OnProgressBarMouseLeave(object sender, MouseEventArgs e)
        {
            var progressBar = sender as ProgressBar;
            if (progressBar?.Template == null) return;

            var previewRect = progressBar.Template.FindName("PreviewIndicator", progressBar) as Rectangle;
            // The preview clears at once; only the tooltip waits for the timer.
            if (previewRect != null)
                previewRect.Width = 0;

            // Start the hide timer instead of immediately hiding the tooltip
            var hideTimer = GetHideTimer(progressBar);
            if (hideTimer != null)
            {
                // Stopping and then starting restarts the full 100 ms interval from the latest
                // leave.
                hideTimer.Stop();
                hideTimer.Start();
            }
        }

        private static void OnHideTimerTick(ProgressBar progressBar)
        {
            // Stopping first makes each leave hide the tooltip once instead of on every 100 ms
            // tick.
            var hideTimer = GetHideTimer(progressBar);
            if (hideTimer != null)
                hideTimer.Stop();

            if (progressBar?.Template == null) return;

            var tooltip = progressBar.Template.FindName("TooltipRectangle", progressBar) as Rectangle;
            var tooltipText = progressBar.Template.FindName("TooltipText", progressBar) as TextBlock;

            if (tooltip != null)
                tooltip.Visibility = Visibility.Collapsed;
            if (tooltipText != null)
                tooltipText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Under an hour the result is m:ss, e.g. 7:30; an hour or more uses total hours, e.g.
        /// 26:05:09, since TotalHours is not capped at 24.
        /// </summary>
        private static string FormatTimeSpan(TimeSpan time)
        {
            if (time.TotalHours >= 1)
                return $"{(int)time.TotalHours}:{time.Minutes:D2}:{time.Seconds:D2}";
            else
                return $"{time.Minutes}:{time.Seconds:D2}";
        }
    }
}
