/*
 * Star rating control whose ToggleButton children in starPanel are checked up to a rating count.
 * Clicking a star stores the number in its Tag as RatingValue. Hovering previews that count, and
 * leaving restores the stored value. RatingValue binds two-way by default, so a click writes back
 * to the bound source.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Views;

namespace Views
{
    public sealed partial class RatingStars : System.Windows.Controls.UserControl
    {
        public static readonly DependencyProperty RatingValueProperty = DependencyProperty.Register("RatingValue", typeof(int), typeof(RatingStars), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public int RatingValue
        {
            get
            {
                return (int)GetValue(RatingValueProperty);
            }
            set
            {
                SetValue(RatingValueProperty, value);
            }
        }

        public RatingStars()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Any change to RatingValue, from a click or a binding, repaints the stars.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == RatingValueProperty)
            {
                HighlightStars(RatingValue);
            }

            base.OnPropertyChanged(e);
        }

        private void OnStarClick(object sender, RoutedEventArgs args)
        {
            SetValue(RatingValueProperty, GetStarValue(sender));
        }

        private void OnStarMouseEnter(object sender, MouseEventArgs args)
        {
            HighlightStars(GetStarValue(sender));
        }

        private void OnStarMouseLeave(object sender, MouseEventArgs args)
        {
            HighlightStars(RatingValue);
        }

        /// <summary>
        /// The sender's Tag must hold an integer string, for example "3" gives 3; anything else
        /// makes int.Parse throw.
        /// </summary>
        private static int GetStarValue(object sender)
        {
            return int.Parse((sender as ToggleButton).Tag.ToString());
        }

        /// <summary>
        /// Stars whose index is below the rating are checked: rating 3 checks indices 0 to 2,
        /// rating 0 clears all of them, and a rating above the count checks all of them.
        /// </summary>
        private void HighlightStars(int rating)
        {
            var children = starPanel.Children;
            for (int i = 0; i < children.Count; i++)
            {
                (children[i] as ToggleButton).IsChecked = i < rating;
            }
        }
    }
}
