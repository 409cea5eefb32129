/*
 * Keeps a comma-separated string of day numbers and seven boolean day properties in step, with 1
 * meaning Sunday through 7 meaning Saturday. A change to Value rebuilds the flags, and a change to
 * any flag rebuilds Value, which binds two-way by default. The preventUpdating flag is raised
 * during each rebuild so the property changes it makes do not call back into the other direction.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Collections.Generic;

namespace NeatView.Controls
{
    public partial class WeekDaysPicker : UserControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(string), typeof(WeekDaysPicker),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        public static readonly DependencyProperty MondayProperty = DependencyProperty.Register("Monday", typeof(bool), typeof(WeekDaysPicker), new PropertyMetadata(false, OnDayChanged));
        public static readonly DependencyProperty TuesdayProperty = DependencyProperty.Register("Tuesday", typeof(bool), typeof(WeekDaysPicker), new PropertyMetadata(false, OnDayChanged));
        public static readonly DependencyProperty WednesdayProperty = DependencyProperty.Register("Wednesday", typeof(bool), typeof(WeekDaysPicker), new PropertyMetadata(false, OnDayChanged));
        public static readonly DependencyProperty ThursdayProperty = DependencyProperty.Register("Thursday", typeof(bool), typeof(WeekDaysPicker), new PropertyMetadata(false, OnDayChanged));
        public static readonly DependencyProperty FridayProperty = DependencyProperty.Register("Friday", typeof(bool), typeof(WeekDaysPicker), new PropertyMetadata(false, OnDayChanged));
        public static readonly DependencyProperty SaturdayProperty = DependencyProperty.Register("Saturday", typeof(bool), typeof(WeekDaysPicker), new PropertyMetadata(false, OnDayChanged));
        public static readonly DependencyProperty SundayProperty = DependencyProperty.Register("Sunday", typeof(bool), typeof(WeekDaysPicker), new PropertyMetadata(false, OnDayChanged));

        public string Value
        {
            get { return (string)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public bool Monday
        {
            get { return (bool)GetValue(MondayProperty); }
            set { SetValue(MondayProperty, value); }
        }

        public bool Tuesday
        {
            get { return (bool)GetValue(TuesdayProperty); }
            set { SetValue(TuesdayProperty, value); }
        }

        public bool Wednesday
        {
            get { return (bool)GetValue(WednesdayProperty); }
            set { SetValue(WednesdayProperty, value); }
        }

        public bool Thursday
        {
            get { return (bool)GetValue(ThursdayProperty); }
            set { SetValue(ThursdayProperty, value); }
        }

        public bool Friday
        {
            get { return (bool)GetValue(FridayProperty); }
            set { SetValue(FridayProperty, value); }
        }

        public bool Saturday
        {
            get { return (bool)GetValue(SaturdayProperty); }
            set { SetValue(SaturdayProperty, value); }
        }

        public bool Sunday
        {
            get { return (bool)GetValue(SundayProperty); }
            set { SetValue(SundayProperty, value); }
        }

        /// <summary>
        /// True while one side is being rewritten from the other; both change callbacks return
        /// early while it is set, which breaks the Value to days to Value cycle.
        /// </summary>
        private bool preventUpdating = false;

        public WeekDaysPicker()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Setting Value only rewrites the flags; Value itself is not normalized, so "4,2" stays as
        /// given while Monday and Wednesday become true.
        /// </summary>
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (WeekDaysPicker)d;
            if (!control.preventUpdating)
            {
                control.UpdateDayProperties();
            }
        }

        /// <summary>
        /// Toggling any single day, by the user or a binding, rebuilds the whole Value string.
        /// </summary>
        private static void OnDayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (WeekDaysPicker)d;
            if (!control.preventUpdating)
            {
                control.UpdateValue();
            }
        }

        private void UpdateDayProperties()
        {
            preventUpdating = true;
            
            // All flags are cleared first so a day missing from the new Value ends up false; a
            // null or empty Value leaves every day unchecked.
            Sunday = Monday = Tuesday = Wednesday = Thursday = Friday = Saturday = false;

            if (!string.IsNullOrEmpty(Value))
            {
                // Blank parts, parts that are not integers and numbers outside 1 to 7 are dropped
                // without error, and repeats set the same flag twice. Example: " 2, 4,x,9,,2"
                // selects Monday and Wednesday.
                var days = Value.Split(',')
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => int.TryParse(s.Trim(), out var day) ? day : -1)
                    .Where(day => day >= 1 && day <= 7)
                    .ToList();

                foreach (var day in days)
                {
                    switch (day)
                    {
                        case 1: Sunday = true; break;
                        case 2: Monday = true; break;
                        case 3: Tuesday = true; break;
                        case 4: Wednesday = true; break;
                        case 5: Thursday = true; break;
                        case 6: Friday = true; break;
                        case 7: Saturday = true; break;
                    }
                }
            }
            
            preventUpdating = false;
        }

        /// <summary>
        /// Rebuilds Value in Sunday-first order whichever flag changed; Monday and Friday checked
        /// give "2,6", and no day gives the empty string.
        /// </summary>
        private void UpdateValue()
        {
            preventUpdating = true;
            
            var days = new List<int>();
            if (Sunday) days.Add(1);
            if (Monday) days.Add(2);
            if (Tuesday) days.Add(3);
            if (Wednesday) days.Add(4);
            if (Thursday) days.Add(5);
            if (Friday) days.Add(6);
            if (Saturday) days.Add(7);

            var newValue = string.Join(",", days);
            
            // Value is only assigned when the text differs; when it is assigned, OnValueChanged
            // skips the reverse update because the guard is still set.
            if (Value != newValue)
            {
                Value = newValue;
            }
            
            preventUpdating = false;
        }
    }
}
