using System;
using System.Windows.Input;

/// <summary>
/// Keeps keyboard focus on the content of the active tab of a tabbed window.
/// </summary>
public static class TabbedWindowFocusHelper {
    #region Fields

    /// <summary>
    /// Reentrancy guard for the deferred focus attempt.
    /// </summary>
    private static bool sFocusPending;

    #endregion Fields

    #region Methods

    /// <summary>
    /// Hooks the window so that the active tab content is focused after loading, activation and keyboard focus.
    /// </summary>
    public static void HookFocusHandlers(NeatView.Views.TabbedWindow aWindow) {
        // GotKeyboardFocus and Activated can fire many times. The sFocusPending guard in
        // ScheduleFocus collapses those repeats into one running series.
        aWindow.GotKeyboardFocus += (lSender, lArgs) => ScheduleFocus(aWindow, 0);
        aWindow.Activated += (lSender, lArgs) => ScheduleFocus(aWindow, 0);
        // Loaded has already fired for a window that is loaded, so the first attempt is scheduled
        // right away instead of waiting for an event that will not come.
        if (aWindow.IsLoaded) {
            ScheduleFocus(aWindow, 0);
            return;
        }

        aWindow.Loaded += (lSender, lArgs) => ScheduleFocus(aWindow, 0);
    }

    /// <summary>
    /// Schedules a bounded series of focus attempts unless one is already pending.
    /// </summary>
    private static void ScheduleFocus(NeatView.Views.TabbedWindow aWindow, int aAttempt) {
        // One static flag is shared by every hooked window. While any window's series is pending,
        // requests from all windows are dropped.
        if (sFocusPending) return;
        sFocusPending = true;
        // Background priority lets layout and rendering finish before the timer starts, so the tab
        // content has a chance to exist.
        aWindow.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                                       new Action(() => StartFocusTimer(aWindow, aAttempt)));
    }

    /// <summary>
    /// Runs once per scheduled focus series. The timer ticks every 300 ms, and the series ends when
    /// TryFocus returns true or after attempt 30. Starting from attempt 0 that gives at most 31
    /// ticks, about 9.3 seconds. aAttempt is captured by the lambda, so each tick increments the
    /// same variable.
    /// </summary>
    private static void StartFocusTimer(NeatView.Views.TabbedWindow aWindow, int aAttempt) {
        var lTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, aWindow.Dispatcher) {
            Interval = TimeSpan.FromMilliseconds(300)
        };
        lTimer.Tick += (lSender, lArgs) => {
                          if (TryFocus(aWindow) || aAttempt >= 30) {
                              // Clearing the guard only here keeps every other ScheduleFocus call
                              // ignored while this series is still ticking. If the timer were
                              // stopped without this line, no later focus request would ever be
                              // scheduled again.
                              sFocusPending = false;
                              lTimer.Stop();
                              return;
                          }

                          aAttempt++;
                      };
        lTimer.Start();
    }

    /// <summary>
    /// Moves focus to the current notes page or the first selector in the active tab.
    /// Returns true when no further attempt is needed.
    /// </summary>
    private static bool TryFocus(NeatView.Views.TabbedWindow aWindow) {
        // Returning true here ends the series on purpose. Focus is only redirected while the
        // window is active and the window element itself holds keyboard focus. Once a child
        // element has focus, or the window is inactive, there is nothing left to do.
        if (!aWindow.IsActive || !ReferenceEquals(Keyboard.FocusedElement, aWindow))
            return true;
        // An open subdialog owns focus, so the series stops rather than pulling focus away from
        // it.
        if (HasVisibleOverlay(aWindow))
            return true;

        var lTabControl = (aWindow.DataContext as NeatView.ViewModels.TabbedWindowViewModel)?.TabControl;
        var lTabItem = lTabControl?.AsTabItem(lTabControl.SelectedItem);
        // The tab item may not exist yet while the window is still building its tabs. Returning
        // false lets the timer try again on the next tick.
        if (lTabItem == null)
            return false;

        try {
            var lViewModel = lTabItem.DataContext as NotesPageViewModel;
            if (lViewModel != null) {
                lViewModel.FocusBrowser2();
                return true;
            }

            var lContent = lTabItem.Content as System.Windows.DependencyObject;
            // Returns false when no visible, non-empty selector exists yet, so the next tick
            // retries. Lists that fill in later are picked up this way.
            return lContent != null && FocusSelector(lContent);
        } catch (Exception) {
            // Any exception while focusing ends the series instead of retrying it on every tick.
            return true;
        }
    }

    /// <summary>
    /// Focuses the selected item's container, falling back to the control itself.
    /// </summary>
    private static bool FocusSelector(System.Windows.DependencyObject aRoot) {
        var lSelector = FindSelector(aRoot);
        if (lSelector == null)
            return false;

        if (lSelector.SelectedItem != null) {
            var lContainer = lSelector.ItemContainerGenerator.ContainerFromItem(lSelector.SelectedItem)
                as System.Windows.UIElement;
            // Only a realised, visible container can take focus. With virtualisation
            // ContainerFromItem can return null, and then the selector itself is focused.
            if (lContainer != null && lContainer.IsVisible && lContainer.Focus())
                return true;
        }

        return lSelector.Focus();
    }

    private static System.Windows.Controls.Primitives.Selector FindSelector(System.Windows.DependencyObject aParent) {
        var lSelector = aParent as System.Windows.Controls.Primitives.Selector;
        // ComboBoxes are skipped so focus lands on a list-like selector. Empty or hidden selectors
        // are skipped too, because focusing them would not give a usable selection.
        if (lSelector != null && !(aParent is System.Windows.Controls.ComboBox)
                             && lSelector.IsVisible && lSelector.Items.Count > 0) {
            return lSelector;
        }

        int lChildren = System.Windows.Media.VisualTreeHelper.GetChildrenCount(aParent);
        for (int lIndex = 0; lIndex < lChildren; lIndex++) {
            var lFound = FindSelector(System.Windows.Media.VisualTreeHelper.GetChild(aParent, lIndex));
            if (lFound != null)
                return lFound;
        }

        return null;
    }

    /// <summary>
    /// Returns whether any visible subdialog overlay is open under an element.
    /// </summary>
    internal static bool HasOpenDialog(System.Windows.DependencyObject aElement) {
        return aElement != null && HasVisibleOverlay(aElement);
    }

    private static bool HasVisibleOverlay(System.Windows.DependencyObject aElement) {
        var lOverlay = aElement as NeatView.Controls.SubDialogOverlay;
        if (lOverlay != null && lOverlay.IsBackgroundBorderVisible)
            return true;

        int lCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(aElement);
        for (int lIndex = 0; lIndex < lCount; lIndex++) {
            if (HasVisibleOverlay(System.Windows.Media.VisualTreeHelper.GetChild(aElement, lIndex)))
                return true;
        }

        return false;
    }

    #endregion Methods
}
