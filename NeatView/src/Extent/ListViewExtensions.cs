/*
 * Attached properties for a ListView. MiddleClickCommand is the only one with behaviour: setting
 * it hooks the ListView's MouseDown. A middle-button press on an item then walks up the visual
 * tree to its ListViewItem and runs the command with that item's Content, if CanExecute allows it.
 * MessageDataTemplate, MessageBackgroundOpacity and MessageBackground have no change callbacks, so
 * this class only stores them.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;

namespace NeatView.Extent
{
    /// <summary>
    /// A non-static type used only as the owner of the attached properties; all of its members are
    /// static.
    /// </summary>
    public class ListViewExtensions
    {
        // Middle Click
        public static readonly DependencyProperty MiddleClickCommandProperty =
            DependencyProperty.RegisterAttached(
                "MiddleClickCommand",
                typeof(ICommand),
                typeof(ListViewExtensions),
                new PropertyMetadata(null, OnMiddleClickCommandChanged));

        // Message Data Template
        public static readonly DependencyProperty MessageDataTemplateProperty =
            DependencyProperty.RegisterAttached(
                "MessageDataTemplate",
                typeof(DataTemplate),
                typeof(ListViewExtensions),
                new PropertyMetadata(null));

        // Message Background Opacity
        public static readonly DependencyProperty MessageBackgroundOpacityProperty =
            DependencyProperty.RegisterAttached(
                "MessageBackgroundOpacity",
                typeof(double),
                typeof(ListViewExtensions),
                new PropertyMetadata(0.0));

        // Message Background
        public static readonly DependencyProperty MessageBackgroundProperty =
            DependencyProperty.RegisterAttached(
                "MessageBackground",
                typeof(Brush),
                typeof(ListViewExtensions),
                new PropertyMetadata(null));

        // Middle Command Get
        public static ICommand? GetMiddleClickCommand(DependencyObject obj)
        {
            return (ICommand?)obj.GetValue(MiddleClickCommandProperty);
        }

        // Middle Command Set
        public static void SetMiddleClickCommand(DependencyObject obj, ICommand value)
        {
            obj.SetValue(MiddleClickCommandProperty, value);
        }
        
        // Message Template Get
        public static DataTemplate? GetMessageDataTemplate(DependencyObject element)
        {
            return (DataTemplate?)element.GetValue(MessageDataTemplateProperty);
        }

        // Message Template Set
        public static void SetMessageDataTemplate(DependencyObject element, DataTemplate value)
        {
            element.SetValue(MessageDataTemplateProperty, value);
        }

        // Background Opacity Get
        public static double GetMessageBackgroundOpacity(DependencyObject element)
        {
            // Returns 0.0 when unset, the registered default.
            return (double)element.GetValue(MessageBackgroundOpacityProperty);
        }

        // Background Opacity Set
        public static void SetMessageBackgroundOpacity(DependencyObject element, double value)
        {
            element.SetValue(MessageBackgroundOpacityProperty, value);
        }

        // Background Get
        public static Brush? GetMessageBackground(DependencyObject element)
        {
            return (Brush?)element.GetValue(MessageBackgroundProperty);
        }

        // Background Set
        public static void SetMessageBackground(DependencyObject element, Brush value)
        {
            element.SetValue(MessageBackgroundProperty, value);
        }


        // Attach/detach MouseDown handler when the property changes
        private static void OnMiddleClickCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var listView = d as ListView;
            // Setting the command on anything other than a ListView stores it without effect.
            if (listView is null) return;

            // Going from one command to another removes and re-adds the handler, keeping one
            // subscription; setting null only removes it.
            if (e.OldValue is ICommand)
                listView.MouseDown -= OnMouseDown;

            if (e.NewValue is ICommand)
                listView.MouseDown += OnMouseDown;
        }

        // Handle mouse down on the ListView
        private static void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Left and right presses pass through unchanged.
            if (e.ChangedButton != MouseButton.Middle) return;

            var listView = (ListView)sender;

            // Find which ListViewItem was clicked
            var item = e.OriginalSource as DependencyObject;
            // Starts at the element that was hit, such as a TextBlock in a cell template, and
            // climbs until it reaches a ListViewItem or passes the root.
            while (item is not null and not ListViewItem)
                item = VisualTreeHelper.GetParent(item);

            // Presses on empty space find no ListViewItem and are not marked handled.
            if (item is not ListViewItem lvItem) return;

            // Handled is set before the command check, so a middle press on an item is consumed
            // even when no command runs.
            e.Handled = true;

            var command = GetMiddleClickCommand(listView);
            // For containers generated from bound items, Content is the data item, so the command
            // receives the bound object.
            if (command is not null && command.CanExecute(lvItem.Content))
                command.Execute(lvItem.Content);
        }
    }
}
