using System.Linq;
using System.Windows;
using System.Windows.Controls;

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
