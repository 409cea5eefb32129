/*
 * Keeps a TimeSpan Value in step with two string properties, Hours and Minutes, which the text
 * boxes edit. When Value changes, both strings are rewritten as two-digit text. When either string
 * changes, both are parsed and the TimeSpan is rebuilt. The shared preventUpdating flag is raised
 * while one side writes the other, so the two change callbacks cannot feed back into each other.
 * Coercion refuses numbers out of range, clicking a text box selects its whole content, and
 * leaving a field pads it to two digits.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NeatView.Misc;

namespace NeatView.Controls
{
    public partial class HoursMinutesPicker
    {
        public HoursMinutesPicker()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The default is a zero TimeSpan. The property binds two-way by default, so edits made in
        /// the picker flow back to the bound source.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(System.TimeSpan), typeof(HoursMinutesPicker),
            new FrameworkPropertyMetadata(new System.TimeSpan(),
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValueChanged));

        public System.TimeSpan Value
        {
            get => (System.TimeSpan)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public static readonly DependencyProperty HoursProperty = DependencyProperty.Register(
            nameof(Hours), typeof(string), typeof(HoursMinutesPicker),
            new PropertyMetadata("00", OnTimeComponentChanged, CoerceHoursValue));
        public string Hours
        {
            get => (string)GetValue(HoursProperty);
            set => SetValue(HoursProperty, value);
        }

        public static readonly DependencyProperty MinutesProperty = DependencyProperty.Register(
            nameof(Minutes), typeof(string), typeof(HoursMinutesPicker),
            new PropertyMetadata("00", OnTimeComponentChanged, CoerceMinutesValue));

        public string Minutes
        {
            get => (string)GetValue(MinutesProperty);
            set => SetValue(MinutesProperty, value);
        }


        /// <summary>
        /// Skipped while UpdateValue is writing Value, so the text the user is typing is not
        /// overwritten by its own normalized form.
        /// </summary>
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (HoursMinutesPicker)d;
            if (!picker.preventUpdating)
            {
                picker.UpdateTimeComponents();
            }
        }

        private static void OnTimeComponentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (HoursMinutesPicker)d;
            if (!picker.preventUpdating)
            {
                picker.UpdateValue();
            }
        }

        /// <summary>
        /// Empty and non-numeric text pass through unchanged. A number outside 0..99 is refused by
        /// returning the current Hours, so typing "120" leaves the previous text in place.
        /// </summary>
        private static object CoerceHoursValue(DependencyObject d, object value)
        {
            var str = value as string ?? "";
            if (string.IsNullOrEmpty(str)) return str;
            if (!int.TryParse(str, out var intValue)) return str;

            if (intValue is < 0 or > 99) return ((HoursMinutesPicker)d).Hours;
            return str;
        }

        /// <summary>
        /// Same rule as for hours but with an upper limit of 59, so "75" is refused while "5" or ""
        /// are accepted.
        /// </summary>
        private static object CoerceMinutesValue(DependencyObject d, object value)
        {
            var str = value as string ?? "";
            if (string.IsNullOrEmpty(str)) return str;
            if (!int.TryParse(str, out var intValue)) return str;

            if (intValue is < 0 or > 59) return ((HoursMinutesPicker)d).Minutes;
            return str;
        }

        /// <summary>
        /// True only while this control writes its own properties; both change callbacks check it
        /// to avoid an update loop.
        /// </summary>
        private bool preventUpdating;

        private void UpdateTimeComponents()
        {
            preventUpdating = true;
            var time = Value;
            // TimeSpan.Hours is only the hours component, so days are dropped: a Value of 1 day 2
            // hours shows "02".
            Hours = time.Hours.ToString("00");
            Minutes = time.Minutes.ToString("00");
            preventUpdating = false;
        }

        private void UpdateValue()
        {
            preventUpdating = true;
            // The TryParse results are ignored, so an empty or non-numeric field counts as zero.
            int.TryParse(Hours, out var hours);
            int.TryParse(Minutes, out var minutes);
                
            // Hours up to 99 pass coercion, and the TimeSpan carries the excess into days: 30
            // hours becomes 1.06:00, while the text still reads "30" because the flag is set.
            var time = new System.TimeSpan(hours, minutes, 0);
            if (Value != time)
                Value = time;
            preventUpdating = false;
        }

        /// <summary>
        /// On the first left click into an unfocused box, focus is taken and the click is marked
        /// handled so it cannot place the caret. After a 50 ms delay, the whole text is selected
        /// through GuiUtils.Invoke.
        /// </summary>
        async private void UIElement_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            if (sender is not TextBox textBox) return;

            if (!textBox.IsFocused)
            {
                textBox.Focus();
                e.Handled = true;

                await Task.Delay(50);

                GuiUtils.Invoke(() => { textBox?.SelectAll(); }, true);
            }
        }

        private void HoursTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Pads a valid entry on blur, for example "7" becomes "07". The flag stops this
            // cosmetic rewrite from rebuilding Value.
            if (int.TryParse(Hours, out _))
            {
                preventUpdating = true;
                Hours = int.Parse(Hours).ToString("00");
                preventUpdating = false;
            }
        }

        private void MinutesTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (int.TryParse(Minutes, out _))
            {
                preventUpdating = true;
                Minutes = int.Parse(Minutes).ToString("00");
                preventUpdating = false;
            }
        }

    }
}
