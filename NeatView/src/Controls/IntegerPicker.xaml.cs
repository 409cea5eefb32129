/*
 * Keeps an int Value in step with an editable IntegerText string and limits it to the range
 * Min..Max. When Value changes, the text is rewritten. When the text changes, it is coerced,
 * parsed, clamped and written into Value, with preventUpdating guarding against feedback between
 * the two. Partial input such as "" or "-" is tolerated while typing and settled when the field
 * loses focus.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NeatView.Misc;

namespace NeatView.Controls
{
    public partial class IntegerPicker
    {
        public IntegerPicker()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The default is 0. The property binds two-way by default, so a clamped value is pushed
        /// back to the bound source.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(int), typeof(IntegerPicker),
            new FrameworkPropertyMetadata(0,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        public int Value
        {
            get => (int)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>
        /// The defaults for Min and Max span the whole int range, so no clamping happens unless a
        /// bound is set.
        /// </summary>
        public static readonly DependencyProperty MinProperty = DependencyProperty.Register(
            nameof(Min), typeof(int), typeof(IntegerPicker), new PropertyMetadata(int.MinValue));

        public int Min
        {
            get => (int)GetValue(MinProperty);
            set => SetValue(MinProperty, value);
        }

        public static readonly DependencyProperty MaxProperty = DependencyProperty.Register(
            nameof(Max), typeof(int), typeof(IntegerPicker), new PropertyMetadata(int.MaxValue));

        public int Max
        {
            get => (int)GetValue(MaxProperty);
            set => SetValue(MaxProperty, value);
        }

        public static readonly DependencyProperty IntegerTextProperty = DependencyProperty.Register(
            nameof(IntegerText), typeof(string), typeof(IntegerPicker),
            new PropertyMetadata("0", OnIntegerTextChanged, CoerceIntegerTextValue));

        public string IntegerText
        {
            get => (string)GetValue(IntegerTextProperty);
            set => SetValue(IntegerTextProperty, value);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (IntegerPicker)d;
            if (!picker.preventUpdating)
                picker.UpdateIntegerText();
        }

        private static void OnIntegerTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (IntegerPicker)d;
            if (!picker.preventUpdating)
                picker.UpdateValue();
        }

        private static void OnMinMaxChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((IntegerPicker)d).CoerceValue(IntegerTextProperty);
        }

        /// <summary>
        /// Empty text and a lone "-" are kept as partial input, but "-" is only allowed when Min is
        /// below zero. Text that does not parse is rejected by returning the current text; a number
        /// outside Min..Max is kept while typing and clamped by UpdateValue and on leaving the field.
        /// </summary>
        private static object CoerceIntegerTextValue(DependencyObject d, object value)
        {
            IntegerPicker picker = (IntegerPicker)d;
            var str = value as string ?? "";

            if (string.IsNullOrEmpty(str))
            {
                return str;
            }

            if (str == "-")
            {
                if (picker.Min >= 0)
                {
                    return picker.IntegerText;
                }

                return str;
            }

            // Rejects text such as "12a", and also digits too large for an int, such as
            // "99999999999", because TryParse fails on both.
            if (!int.TryParse(str, out _))
            {
                return picker.IntegerText;
            }

            return str;
        }

        private bool preventUpdating;

        /// <summary>
        /// The comparison keeps an unchanged number from re-setting the text, so an edit like "-0"
        /// is not replaced with "0" by a no-op update.
        /// </summary>
        private void UpdateIntegerText()
        {
            preventUpdating = true;
            string newText = Value.ToString();
            if (IntegerText != newText)
                IntegerText = newText;
            preventUpdating = false;
        }

        private void UpdateValue()
        {
            preventUpdating = true;

            // The flag must be cleared before this early return. Otherwise it would stay true and
            // block every later sync. Partial input leaves Value untouched.
            if (string.IsNullOrEmpty(IntegerText) || IntegerText == "-")
            {
                preventUpdating = false;
                return;
            }

            if (int.TryParse(IntegerText, out int intValue))
            {
                // Ensure value is within min/max
                intValue = Math.Max(Min, Math.Min(Max, intValue));

                if (Value != intValue)
                    Value = intValue;
            }

            preventUpdating = false;
        }

        /// <summary>
        /// Settles the field on blur. A parsed number is clamped and both the text and Value are
        /// updated. Empty text or a lone "-" is replaced with a default value.
        /// </summary>
        private void IntegerTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (int.TryParse(IntegerText, out int intValue))
            {
                preventUpdating = true;

                // Ensure value is within min/max
                int adjustedValue = Math.Max(Min, Math.Min(Max, intValue));

                // Update text if needed
                if (adjustedValue != intValue)
                {
                    IntegerText = adjustedValue.ToString();
                }

                if (Value != adjustedValue)
                {
                    Value = adjustedValue;
                }

                preventUpdating = false;
            }
            else if (string.IsNullOrEmpty(IntegerText) || IntegerText == "-")
            {
                // Reset to minimum or 0 if empty
                preventUpdating = true;
                // Zero is clamped into range, so Min 5 gives 5, Max -3 gives -3, and a range that
                // contains zero gives 0.
                int defaultValue = Math.Max(Min, Math.Min(Max, 0));
                IntegerText = defaultValue.ToString();
                Value = defaultValue;
                preventUpdating = false;
            }
        }

        /// <summary>
        /// Same first-click behaviour as the hours/minutes picker: focus the box, swallow the
        /// click, and select all of the text after 50 ms.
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
    }
}
