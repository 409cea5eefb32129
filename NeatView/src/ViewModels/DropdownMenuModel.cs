using System.Collections;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Media;

namespace NeatView.ViewModels
{
    #region MVVM Model

    /// <summary>
    /// Model for the open-tabs dropdown. Consumed by
    /// <see cref="NeatView.Controls.TabsControl.ChromeTabControl.DropdownMenu"/>.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
    public class DropdownMenuModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Backing fields; each one raises PropertyChanged through Set only when its value really
        /// changes.
        /// </summary>
        private DropdownMenuLayout _layout;
        private string _appSubtitle;
        private string _appName;
        private ImageSource _appIcon;
        private ICommand _homeCommand;
        private bool _showTabs;
        private IEnumerable _primaryItems;
        private IEnumerable _secondaryItems;
        private string _footerText;
        private Brush _footerForeground;
        private ICommand _footerCommand;
        private string _footerActionText;
        private ICommand _footerActionCommand;

        public string AppName
        {
            get => _appName;
            set => Set(ref _appName, value);
        }

        public ImageSource AppIcon
        {
            get => _appIcon;
            set => Set(ref _appIcon, value);
        }

        public DropdownMenuLayout Layout
        {
            get => _layout;
            set => Set(ref _layout, value);
        }

        public string AppSubtitle
        {
            get => _appSubtitle;
            set
            {
                // The derived Has* flags have no setters of their own, so they are raised here
                // whenever their source value changes.
                if (Set(ref _appSubtitle, value))
                {
                    RaisePropertyChanged(nameof(HasAppSubtitle));
                }
            }
        }

        /// <summary>
        /// Both null and an empty string count as no subtitle.
        /// </summary>
        public bool HasAppSubtitle => !string.IsNullOrEmpty(_appSubtitle);

        public ICommand HomeCommand
        {
            get => _homeCommand;
            set
            {
                if (Set(ref _homeCommand, value))
                {
                    RaisePropertyChanged(nameof(HasHome));
                }
            }
        }

        /// <summary>
        /// The home entry is shown only when a command has been assigned.
        /// </summary>
        public bool HasHome => _homeCommand != null;

        public bool ShowTabs
        {
            get => _showTabs;
            set => Set(ref _showTabs, value);
        }

        public IEnumerable PrimaryItems
        {
            get => _primaryItems;
            set => Set(ref _primaryItems, value);
        }

        public IEnumerable SecondaryItems
        {
            get => _secondaryItems;
            set => Set(ref _secondaryItems, value);
        }

        public string FooterText
        {
            get => _footerText;
            set
            {
                if (Set(ref _footerText, value))
                {
                    RaisePropertyChanged(nameof(HasFooter));
                }
            }
        }

        /// <summary>
        /// Both null and an empty string hide the footer, whatever FooterCommand or
        /// FooterActionText hold.
        /// </summary>
        public bool HasFooter => !string.IsNullOrEmpty(_footerText);

        /// <summary>
        /// Footer text foreground colour. Falls back to the menu's theme
        /// foreground at the call site when null.
        /// </summary>
        public Brush FooterForeground
        {
            get => _footerForeground;
            set => Set(ref _footerForeground, value);
        }

        /// <summary>
        /// Optional command executed when the footer text is clicked. Null →
        /// footer is display-only.
        /// </summary>
        public ICommand FooterCommand
        {
            get => _footerCommand;
            set => Set(ref _footerCommand, value);
        }

        /// <summary>
        /// Right-aligned tooltip-styled action button shown next to the footer
        /// text (e.g. "Go online" next to an "offline" notice). Independent
        /// from <see cref="FooterCommand"/>: the label click and the action
        /// button can each do something different. Both nullable.
        /// </summary>
        public string FooterActionText
        {
            get => _footerActionText;
            set => Set(ref _footerActionText, value);
        }

        public ICommand FooterActionCommand
        {
            get => _footerActionCommand;
            set => Set(ref _footerActionCommand, value);
        }
    }

    /// <summary>
    /// Carries per-tab display state into the dropdown so the rendering template
    /// can apply a highlight to the currently selected tab without leaking
    /// <see cref="TabsControl.ChromeTabItem"/> internals into the consumer-tree
    /// <see cref="DropdownMenuModel"/>.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
    public sealed class DropdownMenuTabRow : GalaSoft.MvvmLight.ObservableObject
    {
        /// <summary>
        /// Unlike IsCurrent, which is fixed when the row is created, this can change afterwards and
        /// raises change notification for the template.
        /// </summary>
        private bool _isHighlighted;

        /// <summary>
        /// A row is created per tab, and IsCurrent holds its value only for as long as the row
        /// exists.
        /// </summary>
        public DropdownMenuTabRow(DialogViewModel tab, bool isCurrent)
        {
            Tab = tab;
            IsCurrent = isCurrent;
        }

        public DialogViewModel Tab { get; }

        public bool IsCurrent { get; }

        public bool IsHighlighted
        {
            get => _isHighlighted;
            set => Set(ref _isHighlighted, value);
        }
    }

    /// <summary>
    /// Display-state wrapper for a closed tab surfaced in the dropdown's
    /// "Recently Closed Tabs" section. Snapshots Title + Icon at hydration
    /// time so the list doesn't keep a reference to whatever
    /// <see cref="Controls.ChromeTabItem"/> originally hosted the content.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
    public sealed class DropdownMenuClosedTabRow
    {
        public DropdownMenuClosedTabRow(Controls.TabsControl.ClosedTab closedTab)
        {
            ClosedTab = closedTab;
            // Icon creation may throw; the row then shows no icon instead of failing the whole
            // dropdown.
            try
            {
                Icon = closedTab.CreateIcon?.Invoke();
            }
            catch
            {
                Icon = null;
            }
        }

        public Controls.TabsControl.ClosedTab ClosedTab { get; }

        /// <summary>
        /// The title is read from ClosedTab on every access and is not copied at construction.
        /// </summary>
        public string Title => ClosedTab.Title;

        public object Icon { get; }
    }

    #endregion
}
