/*
 * Turns a Button inside a PasswordBox template into a press-and-hold reveal control. While the
 * button is held, the PasswordBox's PART_ContentHost is hidden and a TextBlock named
 * RevealedPasswordText, holding the password as plain text, is added to PART_ContentGrid.
 * Releasing the button or losing mouse capture removes that TextBlock and shows the host again.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NeatView.Misc;
using static NeatView.Misc.GuiUtils;
using TextBox = System.Windows.Controls.TextBox;

namespace NeatView.Extent
{
    public static class PasswordBoxExtensions
    {

        // Password Reveal Button
        public static readonly DependencyProperty IsPasswordRevealButtonProperty =
            DependencyProperty.RegisterAttached(
                "IsPasswordRevealButton",
                typeof(bool),
                typeof(PasswordBoxExtensions),
                new PropertyMetadata(false, PropertyChangedCallback));

        // Password get
        public static bool GetIsPasswordRevealButton(DependencyObject element)
        {
            return (bool)element.GetValue(IsPasswordRevealButtonProperty);
        }

        // Password set
        public static void SetIsPasswordRevealButton(DependencyObject element, bool value)
        {
            element.SetValue(IsPasswordRevealButtonProperty, value);
        }

        private static void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

            // On any non-Button element the flag is stored with no effect.
            if (d is not Button button)
            {
                return;
            }

            // Removed first on every change so handlers are never duplicated; added back only
            // when the value is true.
            button.PreviewMouseDown -= MouseDown;
            button.PreviewMouseUp   -= MouseUp;
            button.LostMouseCapture -= OnLostCapture;

            if (e.NewValue is not true)
            {
                return;
            }

            button.PreviewMouseDown += MouseDown;
            button.PreviewMouseUp   += MouseUp;
            button.LostMouseCapture += OnLostCapture;

        }

        private static void OnLostCapture(object sender, MouseEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            HidePassword(button);
        }

        private static void MouseDown(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            ShowPassword(button);
            // Capturing the mouse makes the release arrive here even if the pointer has moved off
            // the button, so a release anywhere hides the password.
            button?.CaptureMouse();
        }

        private static void MouseUp(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            // Releasing capture raises LostMouseCapture, which already calls HidePassword; the
            // second call finds the host visible and no TextBlock, and returns.
            button.ReleaseMouseCapture();
            HidePassword(button);
        }

        private static void ShowPassword(Button b)
        {
            var parent = FindParent<PasswordBox>(b);

            // An empty password reveals nothing, although MouseDown still captures the mouse
            // afterwards.
            if (string.IsNullOrEmpty(parent.Password)) return;

            if (parent.Template.FindName("PART_ContentGrid", parent) is not Grid grid)
            {
                return;
            }

            if (grid.FindName("PART_ContentHost") is not ScrollViewer textBox)
            {
                return;
            }

            // Guards against adding a second TextBlock, which would also make SingleOrDefault in
            // HidePassword throw.
            if (grid.Children.OfType<TextBlock>().Any(c => c.Name == "RevealedPasswordText"))
            {
                return;
            }

            // Hidden rather than Collapsed, so the host keeps its space in the grid and the layout
            // does not shift.
            textBox.Visibility = Visibility.Hidden;

            // The password is copied at press time; alignment, margin and padding come from the
            // host so the text lines up where the host was.
            var revealedTextBox = new TextBlock()
            {
                Text = parent.Password,
                Name = "RevealedPasswordText",
                VerticalAlignment = textBox.VerticalAlignment,
                HorizontalAlignment = textBox.HorizontalAlignment,
                Margin = textBox.Margin,
                Padding = textBox.Padding,
                Style = Application.Current.FindResource("DefaultTextBlockStyle") as Style,
            };

            grid.Children.Add(revealedTextBox);

        }

        private static void HidePassword(Button b)
        {
            var parent = FindParent<PasswordBox>(b);

            if (parent.Template.FindName("PART_ContentGrid", parent) is not Grid grid)
            {
                return;
            }

            if (grid.FindName("PART_ContentHost") is not ScrollViewer textBox)
            {
                return;
            }

            // The host is made visible before the TextBlock lookup, so it is restored even when no
            // TextBlock exists.
            textBox.Visibility = Visibility.Visible;

            if (grid.Children.OfType<TextBlock>().SingleOrDefault(c => c.Name == "RevealedPasswordText") is
                not { } revealTextBox)
            {
                return;
            }

            grid.Children.Remove(revealTextBox);

        }
    }
}
