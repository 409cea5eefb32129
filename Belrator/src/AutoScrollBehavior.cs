using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Interactivity;
using NeatView.Controls;

public sealed class AutoScrollBehavior : Behavior<GridListView> {
    private double lastExtentHeight;
    private ScrollViewer scrollViewer;

    public AutoScrollBehavior() { }

    protected override async void OnAttached() {
        base.OnAttached();

        // The template may not be applied yet when attached, so this polls every 50 ms until the
        // scroll viewer appears; without a PART_ScrollViewer it runs until the behavior is detached.
        while (scrollViewer == null) {
            if (AssociatedObject == null)
                return;
            scrollViewer = AssociatedObject.Template.FindName("PART_ScrollViewer", AssociatedObject)
                as ScrollViewer;
            if (scrollViewer == null)
                await Task.Delay(50);
        }
        
        scrollViewer.LayoutUpdated += OnLayoutUpdated;
    }

    private void OnLayoutUpdated(object? sender, EventArgs args) {
        // Scrolls to the bottom only when the content height changed by more than 1, so layout
        // passes that just scroll do not keep forcing it.
        if (Math.Abs(scrollViewer.ExtentHeight - lastExtentHeight) > 1) {
            scrollViewer!.ScrollToVerticalOffset(scrollViewer.ExtentHeight);
            lastExtentHeight = scrollViewer.ExtentHeight;
        }
    }

    protected override void OnDetaching() {
        base.OnDetaching();

        // Null when detached before the polling found the scroll viewer.
        if (scrollViewer != null) {
            scrollViewer.LayoutUpdated -= OnLayoutUpdated;
        }
    }
}
