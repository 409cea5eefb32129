/*
 * Holds appearance and state values as attached properties on any element for templates or other
 * code to read, and exposes a command that empties a text or password box and gives it focus. None
 * of the properties triggers code here. Their values stay as set, or as their defaults, until
 * something reads them, and only ClearTextCommand acts by itself.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Command;

namespace NeatView.Extent
{
    public static class TextBoxExtensions
    {
        /// <summary>
        /// Typed as a double rather than a CornerRadius, with a default of 0.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached("CornerRadius", typeof(double), typeof(TextBoxExtensions), new PropertyMetadata(0.0));
        public static void SetCornerRadius(DependencyObject element, double value) => element.SetValue(CornerRadiusProperty, value);
        public static double GetCornerRadius(DependencyObject element) => (double)element.GetValue(CornerRadiusProperty);

        /// <summary>
        /// The expression-bodied getter builds a new RelayCommand on every access. The command
        /// parameter must be the TextBox or PasswordBox itself, which is emptied and then focused;
        /// any other parameter, null included, does nothing.
        /// </summary>
        public static ICommand ClearTextCommand => new RelayCommand<object>(o =>
        {
            (o as TextBox)?.Clear();
            (o as PasswordBox)?.Clear();
            (o as TextBox)?.Focus();
            (o as PasswordBox)?.Focus();
        }, false);

        /// <summary>
        /// Typed as object, so any value or element can be stored; it defaults to null.
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.RegisterAttached("Icon", typeof(object), typeof(TextBoxExtensions), new PropertyMetadata(null));
        public static object GetIcon(DependencyObject element) => element.GetValue(IconProperty);
        public static void SetIcon(DependencyObject element, object value) => element.SetValue(IconProperty, value);

        public static readonly DependencyProperty IsStaticWatermarkProperty = DependencyProperty.RegisterAttached("IsStaticWatermark", typeof(bool), typeof(TextBoxExtensions), new PropertyMetadata(false));
        public static void SetIsStaticWatermark(DependencyObject element, bool value) => element.SetValue(IsStaticWatermarkProperty, value);
        public static bool GetIsStaticWatermark(DependencyObject element) => (bool)element.GetValue(IsStaticWatermarkProperty);

        public static readonly DependencyProperty AdditionalLeftContentTemplateProperty = DependencyProperty.RegisterAttached("AdditionalLeftContentTemplate", typeof(DataTemplate), typeof(TextBoxExtensions), new PropertyMetadata(null));
        public static void SetAdditionalLeftContentTemplate(DependencyObject element, DataTemplate value) => element.SetValue(AdditionalLeftContentTemplateProperty, value);
        public static DataTemplate GetAdditionalLeftContentTemplate(DependencyObject element) => (DataTemplate)element.GetValue(AdditionalLeftContentTemplateProperty);

        public static readonly DependencyProperty AdditionalContentTemplateProperty = DependencyProperty.RegisterAttached("AdditionalContentTemplate", typeof(DataTemplate), typeof(TextBoxExtensions), new PropertyMetadata(null));
        public static void SetAdditionalContentTemplate(DependencyObject element, DataTemplate value) => element.SetValue(AdditionalContentTemplateProperty, value);
        public static DataTemplate GetAdditionalContentTemplate(DependencyObject element) => (DataTemplate)element.GetValue(AdditionalContentTemplateProperty);

        /// <summary>
        /// Defaults to true, so an element counts as valid until something sets the value to false.
        /// </summary>
        public static readonly DependencyProperty IsValidProperty = DependencyProperty.RegisterAttached("IsValid", typeof(bool), typeof(TextBoxExtensions), new PropertyMetadata(true));
        public static void SetIsValid(DependencyObject element, bool value) => element.SetValue(IsValidProperty, value);
        public static bool GetIsValid(DependencyObject element) => (bool)element.GetValue(IsValidProperty);
    }
}
