/*
 * Makes a Slider jump to the pressed point on its track and then follow the pointer while the left
 * button stays down. A track press sets Value from the pointer position, captures the mouse on the
 * Slider and marks the event handled, so the Slider's own track click does not also run. Moves
 * count only while that capture and the button last, and the release drops the capture. Presses on
 * a Thumb are left to the Thumb's own drag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace NeatView.Extent
{
    /// <summary>
    /// Slider拖动模式行为，用于 Slider 附加属性
    /// </summary>
    public static class SliderDragBehavior
    {
        /// <summary>
        /// 是否启用拖动模式（点击轨道直接跳动到点击位置）
        /// </summary>
        public static readonly DependencyProperty EnableDragMoveProperty =
            DependencyProperty.RegisterAttached(
                "EnableDragMove",
                typeof(bool),
                typeof(SliderDragBehavior),
                new PropertyMetadata(false, OnEnableDragMoveChanged));

        public static bool GetEnableDragMove(Slider slider) => 
            (bool)slider.GetValue(EnableDragMoveProperty);

        public static void SetEnableDragMove(Slider slider, bool value) => 
            slider.SetValue(EnableDragMoveProperty, value);

        /// <summary>
        /// Handlers are added on true and removed on false. Since the callback runs only on a real
        /// change, the same Slider is not subscribed twice through this property.
        /// </summary>
        private static void OnEnableDragMoveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var slider = d as Slider;
            if (slider == null)
                return;

            if ((bool)e.NewValue)
            {
                // 启用自定义拖动模式
                slider.PreviewMouseLeftButtonDown += OnSliderMouseDown;
                slider.PreviewMouseMove += OnSliderMouseMove;
                slider.PreviewMouseLeftButtonUp += OnSliderMouseUp;
                slider.LostMouseCapture += OnLostMouseCapture;

            }
            else
            {
                // 禁用自定义拖动模式
                slider.PreviewMouseLeftButtonDown -= OnSliderMouseDown;
                slider.PreviewMouseMove -= OnSliderMouseMove;
                slider.PreviewMouseLeftButtonUp -= OnSliderMouseUp;
                slider.LostMouseCapture -= OnLostMouseCapture;
            }
        }

        private static void OnSliderMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var slider = sender as Slider;
            if (slider == null)
                return;

            // 如果点击的是拖动条本身，交给默认的拖动处理
            if (e.OriginalSource is System.Windows.Controls.Primitives.Thumb)
            {
                return;
            }

            // 点击轨道：直接移动拖动条到鼠标位置（拖动模式）
            MoveThumbToMousePosition(slider, e.GetPosition(slider));
            // Capture keeps mouse moves arriving at the Slider even when the pointer leaves it,
            // and OnSliderMouseMove requires that capture before it moves the value.
            slider.CaptureMouse();
            e.Handled = true;
        }

        private static void OnSliderMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var slider = sender as Slider;
            if (slider == null)
                return;

            // 拖动模式下：拖拽时跟随鼠标位置
            if (!slider.IsMouseCaptured)
                return;

            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            // 拖动时更新位置（拖动模式）
            MoveThumbToMousePosition(slider, e.GetPosition(slider));
            e.Handled = true;
        }

        /// <summary>
        /// The release is marked handled whether or not this Slider held the capture.
        /// </summary>
        private static void OnSliderMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var slider = sender as Slider;
            if (slider == null)
                return;

            slider.ReleaseMouseCapture();
            e.Handled = true;
        }

        private static void OnLostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var slider = sender as Slider;
            if (slider != null)
            {
                slider.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// 将拖动条移动到鼠标位置对应的值
        /// </summary>
        private static void MoveThumbToMousePosition(Slider slider, Point position)
        {
            // The ratio uses the Slider's full ActualWidth or ActualHeight. For example, width
            // 200, X 50, Minimum 0 and Maximum 10 give ratio 0.25 and Value 2.5. Vertical sliders
            // invert the ratio so the bottom is Minimum: height 100 and Y 20 give 0.8.
            bool isVertical = slider.Orientation == System.Windows.Controls.Orientation.Vertical;
            double length = isVertical ? slider.ActualHeight : slider.ActualWidth;

            // A length of zero means the Slider has not been laid out yet; returning avoids
            // dividing by zero.
            if (length <= 0)
                return;

            // 计算当前值对应的百分比
            double ratio = isVertical 
                ? 1 - position.Y / length
                : position.X / length;

            // 限制在 0-1 范围内
            ratio = Clamp(ratio, 0, 1);

            // 转换为实际值
            double range = slider.Maximum - slider.Minimum;
            // With capture, a drag can pass either end and give a ratio below 0 or above 1.
            // Clamping first keeps Value between Minimum and Maximum.
            slider.Value = slider.Minimum + range * ratio;
        }

        /// <summary>
        /// Returns min below the range and max above it; a NaN value fails both tests and is
        /// returned unchanged.
        /// </summary>
        public static double Clamp(double value, double min, double max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }
    }
}
