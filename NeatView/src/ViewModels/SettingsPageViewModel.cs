/*
 * Settings dialog that shows a tree of setting pages as one flat Items list. Expanding a group
 * inserts its children right after it, and collapsing removes them, nested open groups included.
 * Margins maps each page type to an indent that grows by 20 per level. OpenSubPage expands every
 * collapsed ancestor of a page and then selects that page's tab by its index in Items.
 */
using GalaSoft.MvvmLight;
using Microsoft.Extensions.Logging;
using NeatView.Controls;
using NeatView.Misc;
using NeatView.ViewModels;
using NeatView.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Threading.Tasks;

namespace NeatView.ViewModels
{
    public abstract class SettingsPageViewModel : DialogViewModel<SettingsTabView>
    {
        private DialogViewModel _selectedItem;

        protected SettingsPageViewModel()
        {
            Margins = new Dictionary<string, int>();
        }

        public ILogger<SettingsPageViewModel> Logger { get; set; }

        public IDictionary<string, int> Margins { get; }

        public ObservableCollection<DialogViewModel> Items { get; protected set; }

        public DialogViewModel SelectedItem
        {
            get => _selectedItem;
            set
            {
                // Null is ignored, so the selection can be changed but never cleared.
                if (_selectedItem == value || value == null) return;

                _selectedItem = value;
                RaisePropertyChanged(() => SelectedItem);
            }
        }

        public ICommand ToggleExpandCollapse => new DelegateCommand<ParentSettingsDialogViewModel>(OnToggleExpandCollapse);

        public override object Icon => FlatIcon.Get("SettingsIcon");

        public override string Title => NeatLoc.Get("NeatView.Settings.Header");

        /// <summary>
        /// For example, with margin 0, top-level pages get 0, their children 20 and grandchildren
        /// 40. Entries are keyed by type name, so two pages of the same type share one entry and
        /// the last one written wins.
        /// </summary>
        protected void RefreshMarginsMap(ObservableCollection<DialogViewModel> items, int margin)
        {
            foreach (var dlg in items)
            {
                Margins[dlg.GetType().FullName] = margin;
                if (dlg is ParentSettingsDialogViewModel grp)
                {
                    RefreshMarginsMap(grp.Items, margin + 20);
                }
            }
        }

        public ICommand OpenSubPage => new DelegateCommand<DialogViewModel>(OnOpenSubPage);

        private void OnOpenSubPage(DialogViewModel obj)
        {
            var parent = GetParent(Items, obj);

            // Pages with no parent group, such as top-level ones, leave the selection unchanged.
            if (parent == null) return;

            // A parent missing from Items sits inside a collapsed ancestor, so that ancestor chain
            // is opened first, top-down, through recursion.
            if (!Items.Contains(parent))
            {
                OnOpenSubPage(parent);
            }

            if (!parent.IsExpanded)
            {
                OnToggleExpandCollapse(parent);
            }

            // The tab index matches the position in Items. If the page is still not listed,
            // IndexOf returns -1 and the first tab is selected.
            Dialog.TabControl.SelectedIndex = Math.Max(0, Items.IndexOf(obj));
        }

        /// <summary>
        /// Searches depth-first and returns the first group that directly contains the child, or
        /// null.
        /// </summary>
        private ParentSettingsDialogViewModel GetParent(ObservableCollection<DialogViewModel> items, DialogViewModel child)
        {
            foreach (var grp in items.OfType<ParentSettingsDialogViewModel>())
            {
                var parent = grp.Items.Contains(child) ? grp : GetParent(grp.Items, child);

                if (parent != null)
                {
                    return parent;
                }
            }
            return null;
        }

        protected internal override Task OnClosing(CancelEventArgs args)
        {
            // Errors from one page are logged and the loop continues with the others.
            foreach (var dlg in Items)
            {
                try
                {
                    dlg.CloseDialog(true);
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Dispose setting page");
                }
            }

            return Task.CompletedTask;
        }

        private void OnToggleExpandCollapse(ParentSettingsDialogViewModel dlg)
        {
            // The flag is flipped first, and the branch below uses the new value.
            dlg.IsExpanded = !dlg.IsExpanded;

            if (dlg.IsExpanded)
            {
                var index = Items.IndexOf(dlg) + 1;

                // Inserting the children in reverse at one index keeps their order. For example,
                // children A, B, C inserted as C, B, A at index i end up as A, B, C after the
                // group.
                foreach (var subDlg in dlg.Items.Reverse())
                {
                    Items.Insert(index, subDlg);
                }
            }
            else
            {
                // A nested group that was left expanded is collapsed first, so its own children are
                // removed from Items as well.
                foreach (var subDlg in dlg.Items)
                {
                    if (subDlg is ParentSettingsDialogViewModel subGrp && subGrp.IsExpanded)
                    {
                        OnToggleExpandCollapse(subGrp);
                    }
                    Items.Remove(subDlg);
                }
            }
        }
    }
}
