/*
 * Holds the app's dialog tabs through a static Instance that must be given the tab control by
 * SetControl before Open is called, since Open uses the control without a null check. Open wraps
 * each view model in a TabItemContentControl, adds it as a tab and shows the dialog in that tab's
 * overlay. When the dialog raises Closed, OnTabClosed unhooks itself and removes the tab. For view
 * models implementing IReopenableTab, it also puts their description at the front of ClosedTabs,
 * where ReopenClosedTab takes it from.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using NeatView.Misc;
using NeatView.ViewModels;

namespace NeatView.Controls.TabsControl
{
    /// <summary>
    /// Opens, selects and closes the dialog tabs of the main ChromeTabControl, and keeps the
    /// closed tabs that can be reopened (newest first).
    /// </summary>
    public class TabsControlManager
    {
        private ChromeTabControl _control;

        public static TabsControlManager Instance { get; } = new TabsControlManager();

        public event EventHandler NewTabClicked;

        public ObservableCollection<ClosedTab> ClosedTabs { get; } = new ObservableCollection<ClosedTab>();

        /// <summary>
        /// A new command is built on each read; running it only raises NewTabClicked, so creating
        /// the tab is left to the subscribers.
        /// </summary>
        public ICommand NewTabCommand => new DelegateCommand(() => NewTabClicked?.Invoke(this, EventArgs.Empty));

        /// <summary>
        /// Copied into a list, so callers can close tabs while looping over it; tabs whose data
        /// context is not a DialogViewModel are skipped.
        /// </summary>
        public IEnumerable<DialogViewModel> Tabs => _control == null
            ? Enumerable.Empty<DialogViewModel>()
            : _control.Items.Cast<object>().Select(i => _control.AsTabItem(i)?.DataContext).OfType<DialogViewModel>().ToList();

        public DialogViewModel SelectedTab => _control?.AsTabItem(_control.SelectedItem)?.DataContext as DialogViewModel;

        public void SetControl(ChromeTabControl control)
        {
            _control = control;
            _control.DataContext = this;
        }

        /// <summary>
        /// Shows the dialog in a new tab next to origin's tab; the tab goes away when the dialog closes.
        /// </summary>
        public DialogViewModel Open(DialogViewModel vm, DialogViewModel origin, bool select)
        {
            var content = new TabItemContentControl { DataContext = vm };
            // Paired with the unsubscribe in OnTabClosed, so the manager stays attached to a
            // dialog only while its tab is open.
            vm.Closed += OnTabClosed;
            _control.AddTab(content, select, origin);
            content.Overlay.ShowStaticDialog(vm);
            return vm;
        }

        public async Task Close(DialogViewModel vm)
        {
            if (vm != null)
                await vm.CloseDialog();
        }

        public bool IsOpen(Type tabType) => _control?.GetTabByType(tabType) != null;

        public object Select(Type tabType)
        {
            var tab = _control?.GetTabByType(tabType);
            if (tab != null)
                _control.SelectedItem = tab;
            return tab?.DataContext;
        }

        public void Select(DialogViewModel vm)
        {
            var tab = FindTab(vm);
            if (tab != null)
                _control.SelectedItem = tab;
        }

        /// <summary>
        /// Reopens the given closed tab, or the most recently closed one when null.
        /// </summary>
        public void ReopenClosedTab(ClosedTab closedTab)
        {
            closedTab ??= ClosedTabs.FirstOrDefault();
            if (closedTab == null)
                return;
            // Removed before Reopen runs, so the entry is gone even if the reopen action throws.
            ClosedTabs.Remove(closedTab);
            closedTab.Reopen?.Invoke();
        }

        private ChromeTabItem FindTab(DialogViewModel vm) =>
            _control?.Items.Cast<object>().Select(i => _control.AsTabItem(i)).FirstOrDefault(t => t != null && t.DataContext == vm);

        private void OnTabClosed(object sender, EventArgs e)
        {
            var vm = (DialogViewModel)sender;
            vm.Closed -= OnTabClosed;
            var tab = FindTab(vm);
            if (tab != null)
                _control.Items.Remove(tab);

            var closedTab = (vm as IReopenableTab)?.DescribeForReopen();
            if (closedTab != null)
            {
                // Copied with ToList because ClosedTabs changes inside the loop. Example: closing
                // key "a" when the list is [a, b] gives [a (new), b].
                foreach (var same in ClosedTabs.Where(c => c.Key == closedTab.Key).ToList())
                    ClosedTabs.Remove(same);
                ClosedTabs.Insert(0, closedTab);
            }
        }
    }
}
