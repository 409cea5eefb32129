/*
 * Hosts a strip of ChromeTabItem tabs, each wrapping a user control, and exposes the selected
 * tab's content through SelectedContent. AddTab places a new tab right after the tab of an origin
 * dialog. Each selection change publishes the content, runs the TabSelected command with the tab's
 * DialogViewModel, and remembers a neighbouring tab to fall back to if the selection is cleared.
 * Items that are not already ChromeTabItem get generated containers, which are recorded in a map
 * so AsTabItem can resolve either form. Z-order is recomputed on item and selection changes, and
 * window-level shortcuts are added once on Loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using NeatView.Misc;
using NeatView.ViewModels;

namespace NeatView.Controls.TabsControl
{
    public class ChromeTabControl: Selector
    {
        static ChromeTabControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof (ChromeTabControl),
                new FrameworkPropertyMetadata(typeof (ChromeTabControl)));
        }


        /// <summary>
        /// Casts DataContext, so the control expects a TabsControlManager there; a null DataContext
        /// yields null, which the shortcut handlers guard with ?. calls.
        /// </summary>
        public TabsControlManager TabsControlManager => (TabsControlManager)DataContext;

        public static readonly DependencyProperty CanAddTabProperty=
            DependencyProperty.Register("CanAddTab",typeof(bool),typeof(ChromeTabControl),
                new PropertyMetadata(false));

        public bool CanAddTab
        {
            get { return (bool) GetValue(CanAddTabProperty); }
            set { SetValue(CanAddTabProperty, value); }
        }


        public static readonly DependencyProperty TabSelectedProperty =
            DependencyProperty.Register("TabSelected",typeof (ICommand),typeof(ChromeTabControl),
                new PropertyMetadata(null));

        public ICommand TabSelected
        {
            get { return (ICommand) GetValue(TabSelectedProperty); }
            set { SetValue(TabSelectedProperty, value); }
        }

        /// <summary>
        /// Neighbour of the current selection: the previous tab, or the next one when the first tab
        /// is selected. OnSelectionChanged falls back to it when the selection is cleared.
        /// </summary>
        private object _lastSelectedItem;

        public static readonly DependencyProperty SelectedContentProperty=
            DependencyProperty.Register("SelectedContent", typeof(object),typeof(ChromeTabControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public object SelectedContent
        {
            get { return GetValue(SelectedContentProperty); }
            set { SetValue(SelectedContentProperty, value); }
        }

        /// <summary>
        /// Maps data items to their generated containers. PrepareContainerForItemOverride adds
        /// entries and OnItemsChanged removes them when items leave.
        /// </summary>
        private Dictionary<object, DependencyObject> _objectToContainerMap;

        private Dictionary<object, DependencyObject> ObjectToContainer
        {
            get
            {
                if (_objectToContainerMap == null)
                {
                    _objectToContainerMap = new Dictionary<object, DependencyObject>();
                }
                return _objectToContainerMap;
            }
        }

        /// <summary>
        /// The tab shares the user control's DataContext so dialog lookups can match it. Example:
        /// with tabs A, B, C and origin being B's view model, the loop stops at i = 1, giving idx
        /// 2, so the tab lands between B and C; without a match it is appended.
        /// </summary>
        public void AddTab(UserControl userControl, bool select=true,DialogViewModel origin=null)
        {

            var ti = new ChromeTabItem
            {
                DataContext = userControl.DataContext,
                Content = userControl
            };
            var idx = Items.Count;

            if (origin != null)
            {
                for (var i = 0; i < Items.Count; i++)
                {
                    if (Items[i] is ChromeTabItem t && t.DataContext==origin)
                    {
                        idx = i + 1;
                        break;
                    }
                }
            }

            Items.Insert(idx, ti);

            if (select)
            {
                SelectedIndex = idx;
            }
        }

        /// <summary>
        /// Returns the item itself when it is a tab, otherwise its mapped container; null or
        /// unmapped items give null.
        /// </summary>
        public ChromeTabItem AsTabItem(object item)
        {
            return item as ChromeTabItem
                ?? (item is null || !ObjectToContainer.ContainsKey(item)
                    ? (item as ChromeTabItem)
                    : ObjectToContainer[item] as ChromeTabItem);
        }

        /// <summary>
        /// Matches the exact runtime type of each tab's content DataContext, and assumes every
        /// tab's Content is a FrameworkElement with a non-null DataContext.
        /// </summary>
        public ChromeTabItem GetTabByType(Type tabType)
        {
            return Items.OfType<ChromeTabItem>()
                .FirstOrDefault(t => ((FrameworkElement)t.Content).DataContext.GetType() == tabType);
        }

        /// <summary>
        /// Compares resolved containers by reference, so both direct tabs and generated containers
        /// are found; -1 means the tab is not in this control.
        /// </summary>
        public int GetTabIndex(ChromeTabItem item)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (AsTabItem(Items[i]) == item)
                    return i;
            }

            return -1;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new ChromeTabItem();
        }

        /// <summary>
        /// Tabs inserted by AddTab are their own containers, so they never get a map entry.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return (item is ChromeTabItem);
        }

        /// <summary>
        /// If no item declared in markup is selected, the first is selected. The foreach casts
        /// every item to UIElement.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            bool hasSelectedChild = false;
            foreach (UIElement child in Items)
            {
                hasSelectedChild |= ChromeTabItem.GetIsSelected(child);
            }
            if (!hasSelectedChild)
            {
                SelectedIndex = 0;
            }
            KeyboardNavigation.SetIsTabStop(this, false);
            
            // Hotkeys wait for Loaded because the hosting window is only reachable once the
            // control is in a window's tree.
            Loaded += OnControlLoaded;
        }

        private void OnControlLoaded(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            if (window != null)
            {
                RegisterHotkeys(window);
            }
        }

        /// <summary>
        /// Guards against Loaded firing again, which would otherwise add duplicate bindings to the
        /// window.
        /// </summary>
        private bool _hotkeysRegistered;

        private void RegisterHotkeys(Window window)
        {
            if (_hotkeysRegistered)
            {
                return;
            }
            _hotkeysRegistered = true;
            
            // Bindings sit on the window so they work wherever focus is inside it: Ctrl+Tab and
            // Ctrl+Shift+Tab cycle, Ctrl+W closes, Ctrl+T opens, and Ctrl+Shift+T reopens a closed
            // tab.
            window.InputBindings.Add(new KeyBinding(new DelegateCommand(CycleTabForward), Key.Tab, ModifierKeys.Control));
            window.InputBindings.Add(new KeyBinding(new DelegateCommand(CycleTabBackward), Key.Tab, ModifierKeys.Control | ModifierKeys.Shift));
            window.InputBindings.Add(new KeyBinding(new DelegateCommand(CloseActiveTab), Key.W, ModifierKeys.Control));
            window.InputBindings.Add(new KeyBinding(new DelegateCommand(OpenNewTab), Key.T, ModifierKeys.Control));
            window.InputBindings.Add(new KeyBinding(new DelegateCommand(() => TabsControlManager?.ReopenClosedTab(null)), Key.T, ModifierKeys.Control | ModifierKeys.Shift));
        }

        /// <summary>
        /// Wraps around: with 3 tabs and index 2, newIndex 3 becomes 0. With no selection (-1) it
        /// moves to 0, and fewer than two tabs do nothing.
        /// </summary>
        public void CycleTabForward()
        {
            if (Items.Count <= 1) return;
            var newIndex = SelectedIndex + 1;
            if (newIndex >= Items.Count) newIndex = 0;
            SelectedIndex = newIndex;
        }

        /// <summary>
        /// Index 0 gives -1, which wraps to the last tab; a missing selection (-1) also lands on
        /// the last tab.
        /// </summary>
        public void CycleTabBackward()
        {
            if (Items.Count <= 1) return;
            var newIndex = SelectedIndex - 1;
            if (newIndex < 0) newIndex = Items.Count - 1;
            SelectedIndex = newIndex;
        }

        public void CloseActiveTab()
        {
            if (SelectedItem == null || Items.Count==0) return;
            var tabItem = AsTabItem(SelectedItem);
            if (tabItem == null) return;
            
            // Dialog tabs are closed through the manager with their view model; other tabs are
            // removed from Items directly.
            if (tabItem.DataContext is DialogViewModel dialog)
            {
                TabsControlManager?.Close(dialog);
            }
            else
            {
                Items.Remove(tabItem);
            }
        }

        public void OpenNewTab()
        {
            // Does nothing unless a manager and NewTabCommand exist and the command can execute.
            if (TabsControlManager?.NewTabCommand?.CanExecute(null) == true)
            {
                TabsControlManager.NewTabCommand.Execute(null);
            }
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            // A Reset notification carries no OldItems, so map entries are only dropped for
            // explicit removals and replacements.
            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems)
                {
                    if (ObjectToContainer.ContainsKey(item))
                    {
                        ObjectToContainer.Remove(item);
                    }
                }
            }
            // Remaining tabs are restacked after every change so the stacking stays contiguous.
            SetChildrenZ();
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            SetChildrenZ();
            // An empty AddedItems means the selection was cleared, for example by removing the
            // selected tab. Setting SelectedItem here raises another selection change that does
            // the publishing, so this pass returns early and skips TabSelected.
            if (e.AddedItems.Count == 0)
            {
                if(SelectedItem == null)
                {
                    if (Items.Count > 0)
                    {
                        // The fallback is the neighbour remembered at the last selection while it
                        // is still a tab, or the first tab otherwise.
                        if (_lastSelectedItem != null && Items.Contains(_lastSelectedItem))
                        {
                            SelectedItem = _lastSelectedItem;
                        }
                        else
                        {
                            SelectedItem = Items[0];
                        }
                    }
                    else
                    {
                        // With no tabs left, the displayed content is cleared as well.
                        SelectedItem = null;
                        SelectedContent = null;
                    }
                }
                return;
            }
            else
            {
                // Records the fallback neighbour. Example: selecting C in A, B, C stores B, so
                // closing C selects B; selecting A stores B; a lone tab stores null.
                if (SelectedIndex > 0)
                {
                    _lastSelectedItem = Items[SelectedIndex-1];
                }
                else if (SelectedIndex == 0 && Items.Count>1)
                {
                    _lastSelectedItem = Items[SelectedIndex+1];
                }
                else
                {
                    _lastSelectedItem = null;
                }
            }
            // TabSelected receives null when the tab's DataContext is not a DialogViewModel.
            var item = AsTabItem(SelectedItem);
            SelectedContent = item?.Content;

            TabSelected?.Execute(item?.DataContext as DialogViewModel);
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            // element differs from item only for generated containers; the new container is mapped
            // so AsTabItem can find it, and it also needs a stacking index.
            if (element != item)
            {
                ObjectToContainer[item] = element;
                SetChildrenZ();
            }
        }

        /// <summary>
        /// Resets the previous tab's ZIndex to 0 before selecting. Setting SelectedIndex triggers
        /// SetChildrenZ, and the 1001 applied afterwards then overrides it for this tab.
        /// </summary>
        internal void ChangeSelectedItem(ChromeTabItem item)
        {
            var index = GetTabIndex(item);
            if (index > -1)
            {
                if (SelectedItem != null)
                {
                    Panel.SetZIndex(AsTabItem(SelectedItem), 0);
                }
                SelectedIndex = index;
                Panel.SetZIndex(item, 1001);

            }
        }

        /// <summary>
        /// fromIndex and toIndex must be valid positions; toIndex applies after removal, so moving
        /// 0 to 2 in A, B, C gives B, C, A.
        /// </summary>
        internal void MoveTab(int fromIndex, int toIndex)
        {
            //  Check that we have something.
            if (Items.Count == 0)
                return;
            
            //  Remember the selected item.
            var selectedItem = Items[fromIndex];

            //  Move the tab.
            Items.RemoveAt(fromIndex);
            Items.Insert(toIndex, selectedItem);
            for (int i = 0; i < Items.Count; i++)
            {
                // Every item must resolve to a ChromeTabItem here, since the result is used
                // without a null check.
                AsTabItem(Items[i]).Margin=new Thickness(0);
            }
            //  Get the selected item.
            SelectedItem = selectedItem;

            //  Stop if we have nothing else or the indices are the same.
            if (Items.Count == 0 || fromIndex == toIndex || fromIndex >= Items.Count)
            {
                return;
            }

            var firstTab = Items[toIndex];
            

            for (int i = 0; i < Items.Count; i++)
            {
                AsTabItem(Items[i]).Margin = new Thickness(0);
            }
            SelectedItem = firstTab;
        }

        /// <summary>
        /// Same as setting the CanAddTab property.
        /// </summary>
        public void SetCanAddTab(bool value)
        {
            SetValue(CanAddTabProperty,value);
        }

        /// <summary>
        /// The selected tab gets Items.Count, above all others, and the rest count down by position
        /// so earlier tabs overlap later ones. Example: A, B, C with B selected gives A = 2, B = 3,
        /// C = 0. Items without a container are skipped and do not use up a value.
        /// </summary>
        private void SetChildrenZ()
        {
            var zIndex = Items.Count - 1;
            foreach (var item in Items)
            {
                var child = AsTabItem(item);
                if (child != null)
                {
                    if (ChromeTabItem.GetIsSelected(child))
                    {
                        Panel.SetZIndex(child, Items.Count);
                    }
                    else
                    {
                        Panel.SetZIndex(child, zIndex);
                    }
                    zIndex--;
                }
            }
        }
    }
}
