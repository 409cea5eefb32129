/*
 * Edits a time of day as separate hour and minute text plus an AM/PM toggle, kept in sync with a
 * TimeSpan Value. UpdateTimeComponents splits a new Value into Hour, Minute and IsAm, and
 * UpdateValue folds edits to those back into Value. Each of these methods sets the shared
 * preventUpdating flag while it writes. That stops the change callbacks it triggers from starting
 * the opposite conversion. Is24HFormat decides the hour range, the hour formatting and whether the
 * AM/PM column is shown.
 */
using NeatView.Misc;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NeatView.Controls
{
    public partial class TimePicker : UserControl
    {
        /// <summary>
        /// True while one side of the sync is writing the other; the change callbacks check it so
        /// the write is not fed back.
        /// </summary>
        private bool preventUpdating;

        public TimePicker()
        {
            InitializeComponent();
            // This must run after InitializeComponent because it uses the named AmPmColumn and
            // AmPmButton; with the default false format it shows the AM/PM column.
            UpdateLayout();
        }

        public TimeSpan Value
        {
            get { return (TimeSpan)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public bool Is24HFormat
        {
            get { return (bool)GetValue(Is24HFormatProperty); }
            set { SetValue(Is24HFormatProperty, value); }
        }

        public string Hour
        {
            get { return (string)GetValue(HourProperty); }
            set { SetValue(HourProperty, value); }
        }

        public string Minute
        {
            get { return (string)GetValue(MinuteProperty); }
            set { SetValue(MinuteProperty, value); }
        }

        public string AmPmText
        {
            get { return (string)GetValue(AmPmTextProperty); }
            set { SetValue(AmPmTextProperty, value); }
        }

        public bool IsAm
        {
            get { return (bool)GetValue(IsAmProperty); }
            set { SetValue(IsAmProperty, value); }
        }

        /// <summary>
        /// Value binds two-way by default, so a plain binding in XAML writes edits back to its
        /// source.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                "Value",
                typeof(TimeSpan),
                typeof(TimePicker),
                new FrameworkPropertyMetadata(
                    default(TimeSpan),
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnValueChanged));

        public static readonly DependencyProperty Is24HFormatProperty =
            DependencyProperty.Register(
                "Is24HFormat",
                typeof(bool),
                typeof(TimePicker),
                new PropertyMetadata(false, OnIs24HFormatChanged));

        /// <summary>
        /// Hour and Minute are strings so that empty or partial input can exist while typing;
        /// coercion keeps parsed numbers in range.
        /// </summary>
        public static readonly DependencyProperty HourProperty =
            DependencyProperty.Register(
                "Hour",
                typeof(string),
                typeof(TimePicker),
                new PropertyMetadata("12", OnTimeComponentChanged, CoerceHourValue));

        public static readonly DependencyProperty MinuteProperty =
            DependencyProperty.Register(
                "Minute",
                typeof(string),
                typeof(TimePicker),
                new PropertyMetadata("00", OnTimeComponentChanged, CoerceMinuteValue));

        /// <summary>
        /// This is display text, kept in step with IsAm by OnIsAmChanged.
        /// </summary>
        public static readonly DependencyProperty AmPmTextProperty =
            DependencyProperty.Register(
                "AmPmText",
                typeof(string),
                typeof(TimePicker),
                new PropertyMetadata("AM"));

        public static readonly DependencyProperty IsAmProperty =
            DependencyProperty.Register(
                "IsAm",
                typeof(bool),
                typeof(TimePicker),
                new PropertyMetadata(true, OnIsAmChanged));

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var timePicker = (TimePicker)d;
            if (!timePicker.preventUpdating)
            {
                timePicker.UpdateTimeComponents();
            }
        }

        /// <summary>
        /// Components are reformatted from Value: 15:05 becomes Hour "15" in 24-hour mode, or "3"
        /// with PM in 12-hour mode.
        /// </summary>
        private static void OnIs24HFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var timePicker = (TimePicker)d;
            timePicker.UpdateLayout();  // This will handle the column width and visibility changes
            timePicker.UpdateTimeComponents();
        }

        private static void OnTimeComponentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var timePicker = (TimePicker)d;
            if (!timePicker.preventUpdating)
            {
                timePicker.UpdateValue();
            }
        }

        /// <summary>
        /// AmPmText is refreshed even while preventUpdating is set, so the label always matches
        /// IsAm.
        /// </summary>
        private static void OnIsAmChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var timePicker = (TimePicker)d;
            timePicker.AmPmText = timePicker.IsAm ? "AM" : "PM";
            if (!timePicker.preventUpdating)
            {
                timePicker.UpdateValue();
            }
        }

        /// <summary>
        /// Empty and non-numeric text pass through unchanged. An out-of-range number is rejected by
        /// returning the current Hour, so typing "13" in 12-hour mode keeps the previous hour and
        /// no change callback fires.
        /// </summary>
        private static object CoerceHourValue(DependencyObject d, object value)
        {
            var timePicker = (TimePicker)d;
            string input = value as string ?? "";

            // Allow empty value while typing
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            if (!int.TryParse(input, out int hour))
            {
                return input;
            }

            // Validate the hour based on format
            if (timePicker.Is24HFormat)
            {
                if (hour < 0 || hour > 23)
                {
                    return timePicker.Hour; // Return current value if invalid
                }
            }
            else if (hour < 1 || hour > 12)
            {
                return timePicker.Hour; // Return current value if invalid
            }

            return input;
        }

        /// <summary>
        /// Same pattern as CoerceHourValue, with the range 0–59.
        /// </summary>
        private static object CoerceMinuteValue(DependencyObject d, object value)
        {
            var timePicker = (TimePicker)d;
            string input = value as string ?? "";

            // Allow empty value while typing
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            if (!int.TryParse(input, out int minute))
            {
                return input;
            }

            // Validate the minute value
            if (minute < 0 || minute > 59)
            {
                return timePicker.Minute; // Return current value if invalid
            }

            return input;
        }

        private void UpdateLayout()
        {
            if (Is24HFormat)
            {
                // Hide AM/PM in 24-hour mode
                AmPmColumn.Width = new GridLength(0);
                AmPmButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Show AM/PM in 12-hour mode
                AmPmColumn.Width = new GridLength(1, GridUnitType.Star);
                AmPmButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Setting IsAm here raises OnIsAmChanged, which updates AmPmText but skips UpdateValue
        /// because the flag is set.
        /// </summary>
        private void UpdateTimeComponents()
        {
            preventUpdating = true;

            var time = Value;

            if (Is24HFormat)
            {
                Hour = time.Hours.ToString("00"); // Always in valid range 0-23
            }
            else
            {
                // Convert 24-hour format to 12-hour format
                int hour12 = time.Hours == 0 ? 12 : time.Hours > 12 ? time.Hours - 12 : time.Hours;
                // The 12-hour mapping turns hour 0 into 12, subtracts 12 from hours 13–23 and
                // leaves 1–12 unchanged. For example, 00:30 gives "12" AM, 12:30 gives "12" PM and
                // 18:00 gives "6" PM.
                Hour = hour12.ToString(); // Example: "8" instead of "08" for single-digit hours

                // Determine AM/PM based on the actual time value
                IsAm = time.Hours < 12;
            }

            Minute = time.Minutes.ToString("00"); // Same for minutes

            preventUpdating = false;
        }

        /// <summary>
        /// An empty or unparsable Hour or Minute leaves 0 after TryParse, so an empty minute field
        /// gives minute 0.
        /// </summary>
        private void UpdateValue()
        {
            preventUpdating = true;

            int.TryParse(Hour, out int hour);
            int.TryParse(Minute, out int minute);

            // In 12-hour mode, 3 PM becomes 15, 12 PM stays 12, 12 AM becomes 0, and other AM
            // hours are unchanged.
            if (!Is24HFormat)
            {
                // Convert 12-hour format to 24-hour format
                if (!IsAm && hour != 12)
                {
                    hour += 12;
                }
                else if (IsAm && hour == 12)
                {
                    hour = 0;
                }
            }

            var newTime = new TimeSpan(hour, minute, 0);
            if (Value != newTime)
            {
                Value = newTime;
            }

            preventUpdating = false;
        }

        /// <summary>
        /// On a left click into an unfocused box, the box is focused and the click is marked
        /// handled so the TextBox does not process it. All text is then selected 50 ms later
        /// through GuiUtils.Invoke. Clicks into a box that already has focus behave normally.
        /// </summary>
        private async void UIElement_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;

            if (!(sender is TextBox textBox))
                return;

            if (!textBox.IsFocused)
            {
                textBox.Focus();
                e.Handled = true;
                // Seems to not work otherwise?
                await Task.Delay(50);
                GuiUtils.Invoke(() =>
                {
                    textBox?.SelectAll();
                }, true);
            }
        }

        private void AmPmButton_Click(object sender, RoutedEventArgs e)
        {
            IsAm = !IsAm;
            // The UpdateValue call will happen through OnIsAmChanged
        }

        /// <summary>
        /// Pads a one-digit minute, such as "5" to "05", with the flag set so Value is not
        /// recomputed; non-numeric text is left as typed.
        /// </summary>
        private void MinuteTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Ensure minutes are always displayed as two digits when focus is lost
            if (int.TryParse(Minute, out int minutes))
            {
                preventUpdating = true;
                Minute = minutes.ToString("00");
                preventUpdating = false;
            }
        }
    }
}
