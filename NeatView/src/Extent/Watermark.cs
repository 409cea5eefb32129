using System.Windows;

namespace NeatView.Extent
{
    /// <summary>
    /// Attached watermark text for text inputs; a template shows it while the input is empty.
    /// </summary>
    public static class Watermark
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.RegisterAttached("Text", typeof(string), typeof(Watermark),
                new PropertyMetadata(string.Empty));

        public static string GetText(DependencyObject element) => (string)element.GetValue(TextProperty);

        public static void SetText(DependencyObject element, string value) => element.SetValue(TextProperty, value);
    }
}
