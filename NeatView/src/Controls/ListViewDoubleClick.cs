/*
 * Attached property that runs an ICommand when a ListView row is double-clicked, passing the row's
 * content as the parameter. Setting it on a ListView subscribes to MouseDoubleClick, and the
 * handler reads the command from that ListView at click time, so a later change of command applies
 * at once. On other elements the value is only stored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NeatView.Controls
{
   public static class ListViewDoubleClick
   {
      public static readonly DependencyProperty CommandProperty =
         DependencyProperty.RegisterAttached("Command", typeof(ICommand), typeof(ListViewDoubleClick),
            new PropertyMetadata(null, (obj, e) => OnCommandChanged(obj, e)));

      public static ICommand GetCommand(DependencyObject obj)
      {
         return (ICommand)obj.GetValue(CommandProperty);
      }

      public static void SetCommand(DependencyObject obj, ICommand value)
      {
         obj.SetValue(CommandProperty, value);
      }

      private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
      {
         if (d is ListView listView)
         {
            // Any earlier subscription is removed first, so assigning a second command keeps a
            // single handler and clearing the value to null leaves none.
            listView.MouseDoubleClick -= OnMouseDoubleClick;
            // A value that is not a command leaves the handler detached.
            if (e.NewValue is ICommand)
            {
               listView.MouseDoubleClick += OnMouseDoubleClick;
            }
         }
      }

      private static void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
      {
         var listView = sender as ListView;
         var dependencyObject = e.OriginalSource as System.Windows.DependencyObject;
         // Walks visual parents from the clicked element up to its ListViewItem; double-clicks on
         // headers or empty space find none and do nothing.
         while (dependencyObject != null && !(dependencyObject is ListViewItem))
         {
            dependencyObject = System.Windows.Media.VisualTreeHelper.GetParent(dependencyObject);
         }
         var item = dependencyObject as ListViewItem;
         if (item != null)
         {
            var command = GetCommand(listView);
            // The item's content is the parameter for both CanExecute and Execute, so a command
            // that refuses it is not run.
            if (command != null && command.CanExecute(item.Content))
            {
               command.Execute(item.Content);
            }
         }
      }
   }
}
