/*
 * Lays out one button per segment of a slash-separated path in a single row. Crumbs are hidden
 * from the left when they do not fit. BuildPath replaces the children and raises CrumbClicked with
 * a segment's index. Measuring first resets every crumb to visible, then hides the leftmost
 * visible one at a time until the total width fits. Arranging places only the visible crumbs side
 * by side.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace NeatView.Controls
{
  public class BreadCrumbsPanel : Panel
  {
    private System.Collections.Generic.IEnumerable<Button> Crumbs => InternalChildren.Cast<Button>();
    /// <summary>
    /// Hidden crumbs are left out of both measuring and arranging.
    /// </summary>
    private System.Collections.Generic.IEnumerable<Button> VisibleCrumbs => InternalChildren.Cast<Button>().Where(c => c.Visibility == Visibility.Visible);

    /// <summary>
    /// For "/my/sample/path/" the outer slashes are trimmed, giving three crumbs with indices 0, 1
    /// and 2; a null path leaves the panel empty.
    /// </summary>
    public void BuildPath(string path)
    {
      // /my/sample/path/
      path = path?.TrimStart('/').TrimEnd('/');
      Children.Clear();
      if (path == null)
        return;
      string[] pathItems = path.Split('/');
      for (int index = 0; index < pathItems.Length; index++)
      {
        var crumbIndex = index; // pour que le "i" soit copié pour le delegate
        var crumbName = pathItems[crumbIndex];
        // FindResource throws if no BreadCrumbButton style is found up the element tree.
        var crumb = new Button { Style = (Style)FindResource("BreadCrumbButton"), Content = crumbName };
        crumb.Click += (sender, args) => CrumbClicked?.Invoke(crumbIndex);
        Children.Add(crumb);
      }
    }

    public event Action<int> CrumbClicked;

    protected override Size ArrangeOverride(Size finalSize)
    {
      var childrenPosition = new Point();

      // Position children (centered vertically)
      foreach (Button crumb in VisibleCrumbs)
      {
        // Centers each crumb vertically within the final height.
        childrenPosition.Y = (finalSize.Height - crumb.DesiredSize.Height) / 2;
        crumb.Arrange(new Rect(childrenPosition, crumb.DesiredSize));
        childrenPosition.X += crumb.DesiredSize.Width;
      }

      return base.ArrangeOverride(finalSize);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
      foreach (var item in Crumbs)
        item.Visibility = Visibility.Visible;

      Size totalSize = MeasureChildrens(availableSize);

      // Drops crumbs from the start, so the last segments of the path stay shown.
      while (availableSize.Width < totalSize.Width)
      {
        var visibleItem = VisibleCrumbs.FirstOrDefault();
        if (visibleItem != null)
          visibleItem.Visibility = Visibility.Hidden;

        totalSize = MeasureChildrens(availableSize);
      }

      return totalSize;
    }

    private Size MeasureChildrens(Size availableSize)
    {
      var totalSize = new Size();
      foreach (Button crumb in VisibleCrumbs)
      {
        crumb.Measure(availableSize);
        totalSize.Width += crumb.DesiredSize.Width;
        // Reports the full available height, not the tallest crumb's height.
        totalSize.Height = availableSize.Height;
      }

      return totalSize;
    }
  }
}
