/*
 * Shows a TextBlock's full text as its tooltip only while the text is wider than the block.
 * Turning AutoToolTip on subscribes to Loaded and SizeChanged and binds a private probe property
 * to the block's own Text. Layout changes and text changes therefore all funnel into Update, which
 * measures the text and then sets or clears the tooltip.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace NeatView.Extent
{
    public static class TextBlockExtensions
    {
        public static readonly DependencyProperty AutoToolTipProperty = DependencyProperty.RegisterAttached("AutoToolTip", typeof(bool), typeof(TextBlockExtensions), new PropertyMetadata(false, OnAutoToolTipChanged));
        /// <summary>
        /// TextBlock has no text-changed event, so this property mirrors Text through a one-way
        /// binding, and its change callback calls Update.
        /// </summary>
        private static readonly DependencyProperty TextProbeProperty = DependencyProperty.RegisterAttached("TextProbe", typeof(string), typeof(TextBlockExtensions),
            new PropertyMetadata(null, (d, _) => { if (d is TextBlock tb) Update(tb); }));

        public static void SetAutoToolTip(DependencyObject element, bool value) => element.SetValue(AutoToolTipProperty, value);
        public static bool GetAutoToolTip(DependencyObject element) => (bool)element.GetValue(AutoToolTipProperty);

        private static void OnAutoToolTipChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is TextBlock tb)) return;

            // Detaching first means enabling twice never doubles the handlers; removing a handler
            // that is not attached does nothing.
            tb.SizeChanged -= OnSizeChanged;
            tb.Loaded -= OnLoaded;

            if (!(bool)e.NewValue) // 关闭功能：清理绑定和ToolTip
            {
                BindingOperations.ClearBinding(tb, TextProbeProperty);
                ToolTipService.SetToolTip(tb, null);
                return;
            }

            // 开启功能：订阅事件 & 绑定Text探针
            tb.SizeChanged += OnSizeChanged;
            tb.Loaded += OnLoaded;
            BindingOperations.SetBinding(tb, TextProbeProperty, new Binding("Text")
            {
                Source = tb,
                Mode = BindingMode.OneWay
            });

            Update(tb);
        }

        private static void OnLoaded(object sender, RoutedEventArgs e) => Update((TextBlock)sender);
        private static void OnSizeChanged(object sender, SizeChangedEventArgs e) => Update((TextBlock)sender);

        private static void Update(TextBlock textBlock)
        {
            // Empty text, or a block that has no width yet, cannot be truncated, so any earlier
            // tooltip is cleared.
            if (string.IsNullOrEmpty(textBlock.Text) || textBlock.ActualWidth <= 0)
            {
                ToolTipService.SetToolTip(textBlock, null);
                return;
            }

            // 测量文本实际宽度（使用当前FontFamily/Size/Style）
            var formattedText = new FormattedText(
                textBlock.Text,
                CultureInfo.CurrentUICulture,
                textBlock.FlowDirection,
                new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch),
                textBlock.FontSize,
                Brushes.Black,
                VisualTreeHelper.GetDpi(textBlock).PixelsPerDip
            );

            // 仅当文本宽度 > 控件可用宽度（即被截断）时显示ToolTip
            bool isTruncated = formattedText.Width > textBlock.ActualWidth + 0.5; // 加0.5px容错防抖动
            // The text is measured as one run in the block's font. With the 0.5 tolerance, a text
            // 120.3 wide in a block 120 wide shows no tooltip, while a text 121 wide does.
            ToolTipService.SetToolTip(textBlock, isTruncated ? textBlock.Text : null);
        }
    }
}
