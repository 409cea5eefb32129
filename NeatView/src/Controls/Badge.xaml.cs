/*
 * Shows content in a colored badge whose ColorBrush is chosen from the Color enum. Each Color
 * change maps the enum to a resource key and attaches ColorBrush to that resource by reference.
 * The constructor does the same for the default Green. The opacity and corner radius properties
 * are plain values for the template to use.
 */
using System.Windows;
using System.Windows.Controls;

namespace NeatView.Controls
{
    public class Badge : ContentControl
    {
        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.Register("Color", typeof(BadgeColor), typeof(Badge), new PropertyMetadata(BadgeColor.Green, OnColorChanged));

        /// <summary>
        /// Set only by UpdateColorBrush, as a resource reference; its registered default is null
        /// until then.
        /// </summary>
        public static readonly DependencyProperty ColorBrushProperty =
            DependencyProperty.Register("ColorBrush", typeof(System.Windows.Media.Brush), typeof(Badge), new PropertyMetadata(null));

        /// <summary>
        /// Defaults are 0.5 for background opacity and 1.0 for border opacity; how they apply is up
        /// to the template.
        /// </summary>
        public static readonly DependencyProperty BackgroundOpacityProperty =
            DependencyProperty.Register("BackgroundOpacity", typeof(double), typeof(Badge), new PropertyMetadata(0.5));

        public static readonly DependencyProperty BorderOpacityProperty =
            DependencyProperty.Register("BorderOpacity", typeof(double), typeof(Badge), new PropertyMetadata(1.0));

        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(Badge), new PropertyMetadata(new CornerRadius(5)));

        /// <summary>
        /// Makes the control look up a default style keyed by its own type, which supplies its
        /// template.
        /// </summary>
        static Badge()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Badge), new FrameworkPropertyMetadata(typeof(Badge)));
        }

        public Badge()
        {
            // The change callback does not fire for the registered default, so without this call a
            // default Green badge would have no brush.
            UpdateColorBrush();
        }

        public BadgeColor Color
        {
            get { return (BadgeColor)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        public System.Windows.Media.Brush ColorBrush
        {
            get { return (System.Windows.Media.Brush)GetValue(ColorBrushProperty); }
            private set { SetValue(ColorBrushProperty, value); }
        }

        public double BackgroundOpacity
        {
            get { return (double)GetValue(BackgroundOpacityProperty); }
            set { SetValue(BackgroundOpacityProperty, value); }
        }

        public double BorderOpacity
        {
            get { return (double)GetValue(BorderOpacityProperty); }
            set { SetValue(BorderOpacityProperty, value); }
        }

        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        private static void OnColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var badge = (Badge)d;
            badge.UpdateColorBrush();
        }

        private void UpdateColorBrush()
        {
            // Any value not listed, such as an integer cast outside the enum, falls back to
            // GreenBrush.
            var resourceKey = Color switch
            {
                BadgeColor.Green => "GreenBrush",
                BadgeColor.Red => "RedBrush",
                BadgeColor.Blue => "BlueBrush",
                BadgeColor.Yellow => "YellowBrush",
                BadgeColor.Violet => "VioletBrush",
                BadgeColor.Orange => "OrangeBrush",
                BadgeColor.Amber => "AmberBrush",
                BadgeColor.Gray => "GreyBrush",
                BadgeColor.LightGray => "LightGreyBrush",
                BadgeColor.DarkGray => "DarkGreyBrush",
                _ => "GreenBrush"
            };

            // A resource reference rather than a fixed brush, so the badge follows the resource if
            // it is replaced, for example when the dictionaries holding it change.
            this.SetResourceReference(ColorBrushProperty, resourceKey);
        }
    }
}
