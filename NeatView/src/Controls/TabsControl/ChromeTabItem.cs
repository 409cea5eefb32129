/*
 * Acts as a single tab header whose selection flag is the shared Selector.IsSelected property, so
 * the owning ChromeTabControl's selection marks it directly. Right-click selects it, Enter or
 * Space selects it through ChangeSelectedItem, and both the template close button and a
 * middle-click inside the tab strip close it through the owner's TabsControlManager. Hover over
 * the template's Header part sets IsHeaderHovered and asks the parent ChromeTabPanel to refresh
 * separators. ShowsSeparator is read-only outside the assembly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using NeatView.ViewModels;

namespace NeatView.Controls.TabsControl
{
    public class ChromeTabItem: HeaderedContentControl
    {
        /// <summary>
        /// Static accessor used by ChromeTabControl for any container, reading the shared selection
        /// property.
        /// </summary>
        public static bool GetIsSelected(DependencyObject item)
        {
            return (bool)item.GetValue(IsSelectedProperty);
        }

        static ChromeTabItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof (ChromeTabItem),
                new FrameworkPropertyMetadata(typeof (ChromeTabItem)));
        }

        public ChromeTabItem()
        {
            // Right-click selects the tab; ParentTabControl is null when the item is not hosted by
            // a ChromeTabControl.
            MouseRightButtonUp += (o, args) => ParentTabControl.SelectedItem = this;
            MouseDown += OnMouseDown;
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a middle press whose original source has a ChromeTabPanel among its visual
            // ancestors closes the tab; other middle presses reaching this handler are ignored.
            if (e.ChangedButton == MouseButton.Middle && IsOverTabPill(e.OriginalSource as DependencyObject))
            {
                CloseButtonOnClick(null,null);
            }
        }

        /// <summary>
        /// Walks visual parents until a ChromeTabPanel is found or the root's null parent ends the
        /// loop.
        /// </summary>
        private static bool IsOverTabPill(DependencyObject source)
        {
            for (var current = source; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is ChromeTabPanel)
                {
                    return true;
                }
            }

            return false;
        }

        public ImageSource Icon
        {
            get => (ImageSource)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        /// <summary>
        /// Position within the owning control, or -1 when the tab is not hosted.
        /// </summary>
        public int Index => ParentTabControl?.GetTabIndex(this) ?? -1;


        /// <summary>
        /// AddOwner shares Selector.IsSelectedProperty, so the Selector base's marking and
        /// GetIsSelected read the same value. Changes remeasure and rearrange the parent panel.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            Selector.IsSelectedProperty.AddOwner(typeof(ChromeTabItem),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure |
                                                     FrameworkPropertyMetadataOptions.AffectsParentArrange |
                                                     FrameworkPropertyMetadataOptions.AffectsRender));

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon),
                typeof(ImageSource), typeof(ChromeTabItem), new PropertyMetadata(null));

        /// <summary>
        /// The write key is private and the setter internal, so only this assembly can set
        /// ShowsSeparator.
        /// </summary>
        private static readonly DependencyPropertyKey ShowsSeparatorPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(ShowsSeparator),
                typeof(bool), typeof(ChromeTabItem), new PropertyMetadata(false));

        public static readonly DependencyProperty ShowsSeparatorProperty =
            ShowsSeparatorPropertyKey.DependencyProperty;

        public bool ShowsSeparator
        {
            get => (bool)GetValue(ShowsSeparatorProperty);
            internal set => SetValue(ShowsSeparatorPropertyKey, value);
        }

        /// <summary>
        /// A tab counts as lit while it is selected or its header is hovered.
        /// </summary>
        internal bool IsLit => IsSelected || IsHeaderHovered;

        private static readonly DependencyPropertyKey IsHeaderHoveredPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(IsHeaderHovered),
                typeof(bool), typeof(ChromeTabItem), new PropertyMetadata(default(bool)));

        public static readonly DependencyProperty IsHeaderHoveredProperty =
            IsHeaderHoveredPropertyKey.DependencyProperty;

        public bool IsHeaderHovered
        {
            get => (bool)GetValue(IsHeaderHoveredProperty);
            private set => SetValue(IsHeaderHoveredPropertyKey, value);
        }

        private ChromeTabControl ParentTabControl => ItemsControl.ItemsControlFromItemContainer(this) as ChromeTabControl;

        private FrameworkElement _header;

        /// <summary>
        /// The template must contain a Button named PART_CloseButton, because the cast fails
        /// otherwise. The old header's handlers are detached before the new part is hooked, so
        /// reapplying the template does not leave stale subscriptions.
        /// </summary>
        public override void OnApplyTemplate()
        {
            ((Button)GetTemplateChild("PART_CloseButton")).Click += CloseButtonOnClick;
            if (_header != null)
            {
                _header.MouseEnter -= OnHeaderHoverChanged;
                _header.MouseLeave -= OnHeaderHoverChanged;
            }
            _header = GetTemplateChild("Header") as FrameworkElement;
            if (_header != null)
            {
                _header.MouseEnter += OnHeaderHoverChanged;
                _header.MouseLeave += OnHeaderHoverChanged;
            }
            base.OnApplyTemplate();
        }

        private void OnHeaderHoverChanged(object sender, MouseEventArgs e)
        {
            // Enter and leave share this handler, and only the enter event counts as hovered. The
            // separator refresh runs only when the visual parent is a ChromeTabPanel.
            IsHeaderHovered = e.RoutedEvent == Mouse.MouseEnterEvent;
            (VisualTreeHelper.GetParent(this) as ChromeTabPanel)?.UpdateSeparators();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            switch (e.Key)
            {
                case Key.Return:
                case Key.Space:
                    // Goes through ChangeSelectedItem so the keyboard-selected tab is also raised
                    // to the top of the stacking order.
                    ParentTabControl.ChangeSelectedItem(this);
                    break;
            }
        }

        private void CloseButtonOnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            // The view model comes from the content's DataContext, not the tab's own; a non-dialog
            // context reaches Close as null. Middle-click calls this with null arguments, which
            // are unused.
            var viewmodel = ((FrameworkElement)Content)!.DataContext as DialogViewModel;
            ParentTabControl.TabsControlManager.Close(viewmodel);

        }
    }
}
