using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NeatView.Controls.TabsControl
{
    /// <summary>
    /// The tab strip's panel: lays the tabs out in a row and shows the separator after a tab only
    /// when neither it nor the next tab is lit.
    /// </summary>
    public class ChromeTabPanel : StackPanel
    {
        public ChromeTabPanel()
        {
            Orientation = Orientation.Horizontal;
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            UpdateSeparators();
            return base.ArrangeOverride(arrangeSize);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // A left click on a tab pill selects that tab; the close button handles its own click.
            if (ItemsControl.GetItemsOwner(this) is ChromeTabControl tabControl
                && ItemsControl.ContainerFromElement(tabControl, e.OriginalSource as DependencyObject) is ChromeTabItem tab)
            {
                tabControl.ChangeSelectedItem(tab);
            }
        }

        public void UpdateSeparators()
        {
            var tabs = Children.OfType<ChromeTabItem>().ToList();
            for (int i = 0; i < tabs.Count; i++)
            {
                tabs[i].ShowsSeparator = i < tabs.Count - 1 && !tabs[i].IsLit && !tabs[i + 1].IsLit;
            }
        }
    }
}
