/*
 * Declares one attached property that lets any element carry a DataTemplate, null by default;
 * nothing here reads it.
 */
using System.Windows;

namespace NeatView.Extent
{
    public class TabControlExtensions
    {
        public static readonly DependencyProperty CommandsDataTemplateProperty = DependencyProperty.RegisterAttached("CommandsDataTemplate", typeof(DataTemplate), typeof(TabControlExtensions), new PropertyMetadata(null));
        public static void SetCommandsDataTemplate(DependencyObject element, DataTemplate value) => element.SetValue(CommandsDataTemplateProperty, value);
        public static DataTemplate GetCommandsDataTemplate(DependencyObject element) => (DataTemplate)element.GetValue(CommandsDataTemplateProperty);
    }
}
