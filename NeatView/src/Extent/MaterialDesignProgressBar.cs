/*
 * Declares five attached styling values: a highlight brush, a rotation flag, a stroke thickness, a
 * corner radius and a track inset. None of them has a change callback, so setting one only stores
 * it on the element, and whatever effect it has depends on the code that reads it.
 */
using System.Windows;
using System.Windows.Media;

namespace NeatView.Extent
{
    /// <summary>
    /// Serves only as the owner type of the registrations and has no instance members.
    /// </summary>
    public class MaterialDesignProgressBar
    {
        // HighlightBrush
        public static readonly DependencyProperty HighlightBrushProperty =
            DependencyProperty.RegisterAttached(
                "HighlightBrush",
                typeof(Brush),
                typeof(MaterialDesignProgressBar),
                new PropertyMetadata(null));

        // IsRotationEnabled
        public static readonly DependencyProperty IsRotationEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsRotationEnabled",
                typeof(bool),
                typeof(MaterialDesignProgressBar),
                new PropertyMetadata(true));

        // StrokeThickness
        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.RegisterAttached(
                "StrokeThickness",
                typeof(double),
                typeof(MaterialDesignProgressBar),
                new PropertyMetadata(0.0));

        // CornerRadius
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.RegisterAttached(
                "CornerRadius",
                typeof(double),
                typeof(MaterialDesignProgressBar),
                new PropertyMetadata(0.0));

        // TrackInset
        public static readonly DependencyProperty TrackInsetProperty =
            DependencyProperty.RegisterAttached(
                "TrackInset",
                typeof(Thickness),
                typeof(MaterialDesignProgressBar),
                new PropertyMetadata(new Thickness()));

        // HighlightBrush Get
        public static Brush? GetHighlightBrush(DependencyObject element)
        {
            // Returns null until a brush is set.
            return (Brush?)element.GetValue(HighlightBrushProperty);
        }

        // HighlightBrush Set
        public static void SetHighlightBrush(DependencyObject element, Brush value)
        {
            element.SetValue(HighlightBrushProperty, value);
        }

        // IsRotationEnabled Get
        public static bool GetIsRotationEnabled(DependencyObject element)
        {
            // Returns true unless set otherwise; this is the only default here that is not zero or
            // null.
            return (bool)element.GetValue(IsRotationEnabledProperty);
        }

        // StrokeThickness Get
        public static double GetStrokeThickness(DependencyObject element)
        {
            // Returns 0.0 when unset.
            return (double)element.GetValue(StrokeThicknessProperty);
        }

        // IsRotationEnabled Set
        public static void SetIsRotationEnabled(DependencyObject element, bool value)
        {
            element.SetValue(IsRotationEnabledProperty, value);
        }

        // StrokeThickness Set
        public static void SetStrokeThickness(DependencyObject element, double value)
        {
            element.SetValue(StrokeThicknessProperty, value);
        }

        // CornerRadius Get
        public static double GetCornerRadius(DependencyObject element)
        {
            // Stores a single double rather than a CornerRadius struct, so only one radius value
            // can be held.
            return (double)element.GetValue(CornerRadiusProperty);
        }

        // CornerRadius Set
        public static void SetCornerRadius(DependencyObject element, double value)
        {
            element.SetValue(CornerRadiusProperty, value);
        }

        // TrackInset Get
        public static Thickness GetTrackInset(DependencyObject element)
        {
            // An unset value returns a Thickness with all four sides zero.
            return (Thickness)element.GetValue(TrackInsetProperty);
        }

        // TrackInset Set
        public static void SetTrackInset(DependencyObject element, Thickness value)
        {
            // Thickness is a struct, so the element stores its own copy of the value.
            element.SetValue(TrackInsetProperty, value);
        }
    }
}
