using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace NeatView.Controls
{
    /// <summary>A single-choice group rendered as a capsule with a sliding thumb.</summary>
    /// <remarks>
    ///   Each segment is a <see cref="SegmentedControlItem" />; the capsule and the
    ///   sliding thumb are drawn by the <c>SegmentedControl</c> template.  Choosing a
    ///   segment sets <see cref="SelectedValue" />, or executes <see cref="Command" />
    ///   with the item's value - the same binding shapes the <c>RadioButton</c> it
    ///   replaces.  The thumb slides between selected segments; with animation
    ///   disabled it snaps instead.
    /// </remarks>
    public class SegmentedControl : ItemsControl
    {
        /// <summary>The thumb's slide duration.</summary>
        private static readonly Duration SlideDuration = new Duration(TimeSpan.FromMilliseconds(180));

        /// <summary>The selected segment's value; <c>null</c> when nothing is selected.</summary>
        public static readonly DependencyProperty SelectedValueProperty =
            DependencyProperty.Register(
                "SelectedValue",
                typeof(object),
                typeof(SegmentedControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => ((SegmentedControl) d).OnSelectedValueChanged(e.OldValue, e.NewValue)));
        /// <summary>
        /// When set, choosing a segment executes this instead of setting SelectedValue, so the
        /// selection moves only if the command's target updates SelectedValue.
        /// </summary>
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof(ICommand), typeof(SegmentedControl), new PropertyMetadata(null));
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(SegmentedControl), new FrameworkPropertyMetadata(new CornerRadius(11)));
        public static readonly DependencyProperty ThumbCornerRadiusProperty =
            DependencyProperty.Register("ThumbCornerRadius", typeof(CornerRadius), typeof(SegmentedControl), new FrameworkPropertyMetadata(new CornerRadius(8)));
        public static readonly DependencyProperty ThumbBrushProperty =
            DependencyProperty.Register("ThumbBrush", typeof(Brush), typeof(SegmentedControl), new FrameworkPropertyMetadata(null));
        /// <summary>
        /// Bubbles, and is raised only after the segments' IsSelected states are updated.
        /// </summary>
        public static readonly RoutedEvent SelectedValueChangedEvent =
            EventManager.RegisterRoutedEvent("SelectedValueChanged", RoutingStrategy.Bubble,
                typeof(RoutedPropertyChangedEventHandler<object>), typeof(SegmentedControl));

        private Border _thumb;
        /// <summary>
        /// The thumb is positioned through Canvas.Left and Canvas.Top, which take effect only when
        /// this parent is a Canvas.
        /// </summary>
        private UIElement _thumbLayer;

        /// <summary>The geometry the thumb slides to; empty when it should hide.</summary>
        private Rect _thumbTarget = Rect.Empty;

        /// <summary>Whether the thumb has a geometry set yet at all.</summary>
        private bool _thumbPlaced;

        // Whether the thumb should slide on the next placement: set whenever the
        // selected value changes.
        private bool _slideNext;

        static SegmentedControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SegmentedControl), new FrameworkPropertyMetadata(typeof(SegmentedControl)));
            // The group takes keyboard focus so that OnKeyDown receives the arrow keys; the
            // segments do not.
            FocusableProperty.OverrideMetadata(typeof(SegmentedControl), new FrameworkPropertyMetadata(true));
        }

        public event RoutedPropertyChangedEventHandler<object> SelectedValueChanged
        {
            add => AddHandler(SelectedValueChangedEvent, value);
            remove => RemoveHandler(SelectedValueChangedEvent, value);
        }

        public object SelectedValue
        {
            get => GetValue(SelectedValueProperty);
            set => SetValue(SelectedValueProperty, value);
        }

        public ICommand Command
        {
            get => (ICommand) GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public CornerRadius CornerRadius
        {
            get => (CornerRadius) GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public CornerRadius ThumbCornerRadius
        {
            get => (CornerRadius) GetValue(ThumbCornerRadiusProperty);
            set => SetValue(ThumbCornerRadiusProperty, value);
        }

        public Brush ThumbBrush
        {
            get => (Brush) GetValue(ThumbBrushProperty);
            set => SetValue(ThumbBrushProperty, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // A new template brings a new thumb. Clearing the placed state makes it snap into
            // place rather than slide from the old geometry.
            _thumb = GetTemplateChild("PART_Thumb") as Border;
            _thumbLayer = _thumb?.Parent as UIElement;
            _thumbTarget = Rect.Empty;
            _thumbPlaced = false;
            // Schedules the arrange pass that runs PlaceThumb.
            InvalidateArrange();
        }

        protected override DependencyObject GetContainerForItemOverride() => new SegmentedControlItem();
        /// <summary>
        /// Items that are already segments are used as they are; any other item is wrapped in a new
        /// segment.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item) => item is SegmentedControlItem;

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);

            // A new container gets its state here, because UpdateItems reaches only containers
            // that already exist.
            if (element is SegmentedControlItem container)
                container.SetIsSelected(Matches(ValueOf(container), SelectedValue));
            InvalidateArrange();
        }

        // Containers are realised, with their margins, once the control is measured.
        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            // Runs after the base arrange, so the selected segment already has its final size and
            // position.
            Size size = base.ArrangeOverride(arrangeBounds);
            PlaceThumb();
            return size;
        }

        // Arrows step the selection to the next enabled segment in reading direction;
        // Home and End jump to the ends - the group's keyboard contract when it keeps
        // its focus and the segments are not tab stops of their own.
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (e.Handled)
                return;

            // In right-to-left flow the Left key moves forward through the items. For example,
            // with segment 1 selected, Left selects segment 2.
            bool rightToLeft = FlowDirection == FlowDirection.RightToLeft;
            SegmentedControlItem next;

            switch (e.Key)
            {
                case Key.Left:
                    next = Step(rightToLeft ? 1 : -1);
                    break;
                case Key.Right:
                    next = Step(rightToLeft ? -1 : 1);
                    break;
                case Key.Home:
                    next = FirstEnabled(0, 1);
                    break;
                case Key.End:
                    // With no items this start is -1, so FirstEnabled returns null and nothing
                    // changes.
                    next = FirstEnabled(Items.Count - 1, -1);
                    break;
                default:
                    return;
            }

            if (next != null)
                Choose(next);
            // The key is handled even when there is nothing to step to, so at an end the arrow
            // does not move focus on to another element.
            e.Handled = true;
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new SegmentedControlAutomationPeer(this);

        // A segment's click - or the keyboard.  An item Command receives the item's
        // value, RadioButton-style; without a Command the choice sets the selection
        // as a current value, so a binding on it stays in place.
        internal void Choose(SegmentedControlItem item)
        {
            if (item == null || (item.IsEnabled == false))
                return;

            object value = ValueOf(item);
            ICommand command = Command;

            if (command != null)
            {
                // When CanExecute is false nothing happens, and the selection stays as it was.
                if (command.CanExecute(value))
                    command.Execute(value);
            }
            else
            {
                // SetCurrentValue keeps a binding on SelectedValue in place; SetValue would
                // replace a one-way binding.
                SetCurrentValue(SelectedValueProperty, value);
            }
        }

        /// <summary>
        /// Returns null for an index whose container has not been generated.
        /// </summary>
        internal SegmentedControlItem ContainerAt(int index) =>
            ItemContainerGenerator.ContainerFromIndex(index) as SegmentedControlItem;

        /// <summary>
        /// Returns the first selected segment. If two segments publish matching values, both are
        /// selected and the earlier one wins.
        /// </summary>
        internal SegmentedControlItem SelectedContainer()
        {
            for (int i = 0; i < Items.Count; i++)
            {
                SegmentedControlItem container = ContainerAt(i);

                if (container?.IsSelected == true)
                    return container;
            }

            return null;
        }

        /// <summary>The value a segment publishes: explicit <see cref="SegmentedControlItem.Value" />, else its content.</summary>
        internal static object ValueOf(SegmentedControlItem item)
        {
            // Only a Value that was never set counts as absent. A Value explicitly set to null
            // publishes null, not the content.
            bool explicitValue = DependencyPropertyHelper.GetValueSource(item, SegmentedControlItem.ValueProperty)
                .BaseValueSource != BaseValueSource.Default;

            return explicitValue ? item.Value : item.Content;
        }

        /// <summary>
        ///   Whether a segment's value is the selection.  Like <c>RadioButton</c>'s
        ///   <c>IsChecked</c> binding, a string value is converted to the selection's type
        ///   - XAML delivers values as strings, and an enum member or type never
        ///   compares equal to its own name.
        /// </summary>
        internal static bool Matches(object itemValue, object selectedValue)
        {
            // The static Equals treats two nulls as equal, so a segment with neither a value nor
            // content is selected while SelectedValue is null.
            if (Equals(itemValue, selectedValue))
                return true;

            // For example, the text "Left" matches Dock.Left through the enum's converter. The
            // invariant culture makes "1.5" match the double 1.5 under any UI culture.
            if (itemValue is string text && (selectedValue != null) && (selectedValue is string) == false)
            {
                try
                {
                    var converter = TypeDescriptor.GetConverter(selectedValue.GetType());
                    return converter.CanConvertFrom(typeof(string)) && Equals(converter.ConvertFromInvariantString(text), selectedValue);
                }
                catch (Exception)
                {
                    // Text that the converter rejects is simply treated as no match.
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Recomputes every realised segment's state. It runs on a selection change, or when a
        /// segment's Value or Content changes.
        /// </summary>
        internal void UpdateItems()
        {
            for (int i = 0; i < Items.Count; i++)
            {
                SegmentedControlItem container = ContainerAt(i);
                container?.SetIsSelected(Matches(ValueOf(container), SelectedValue));
            }
            InvalidateArrange();
        }

        private void OnSelectedValueChanged(object oldValue, object newValue)
        {
            // Set before UpdateItems, whose arrange invalidation leads to the PlaceThumb that
            // consumes the flag.
            _slideNext = true;
            UpdateItems();
            RaiseEvent(new RoutedPropertyChangedEventArgs<object>(oldValue, newValue, SelectedValueChangedEvent));
        }

        /// <summary>
        ///   The enabled segment one step in <paramref name="direction" /> from the current
        ///   selection; with nothing selected, the first segment forward and the last back.
        /// </summary>
        private SegmentedControlItem Step(int direction)
        {
            int current = -1;

            for (int i = 0; i < Items.Count; i++)
            {
                if (ContainerAt(i)?.IsSelected == true)
                {
                    current = i;
                    break;
                }
            }

            // With nothing selected, forward starts at the first segment and backward at the last.
            if (current < 0)
                return direction > 0 ? FirstEnabled(0, 1) : FirstEnabled(Items.Count - 1, -1);

            // There is no wrap-around. For example, with 3 segments and index 2 selected, stepping
            // +1 starts at 3 and returns null.
            return FirstEnabled(current + direction, direction);
        }

        private SegmentedControlItem FirstEnabled(int start, int direction)
        {
            for (int i = start; (i >= 0) && (i < Items.Count); i += direction)
            {
                SegmentedControlItem container = ContainerAt(i);

                // Collapsed or hidden segments are skipped, as are disabled ones.
                if ((container != null) && (container.IsEnabled) && (container.Visibility == Visibility.Visible))
                    return container;
            }

            return null;
        }

        /// <summary>
        ///   Places the thumb around the selected segment, in the thumb layer's
        ///   coordinate space.  It slides there when the selection moved, the height is
        ///   unchanged and client-area animation is on; otherwise it snaps.
        /// </summary>
        private void PlaceThumb()
        {
            // The flag is cleared on every call, including the early returns below. Only the first
            // arrange after a selection change can slide.
            bool slide = _slideNext;
            _slideNext = false;

            if ((_thumb == null) || (_thumbLayer == null))
                return;

            SegmentedControlItem selected = SelectedContainer();

            // A selected segment with zero width is not laid out yet. Clearing the placed state
            // makes the next placement snap rather than slide.
            if ((selected == null) || (selected.ActualWidth <= 0))
            {
                _thumb.Visibility = Visibility.Collapsed;
                _thumbPlaced = false;
                _thumbTarget = Rect.Empty;
                return;
            }

            Rect target;

            try
            {
                // The segment's top-left corner, in the thumb layer's coordinates.
                Point origin = selected.TransformToVisual(_thumbLayer).Transform(new Point(0, 0));
                target = new Rect(origin.X, origin.Y,
                    selected.ActualWidth, selected.ActualHeight);
            }
            catch (InvalidOperationException)
            {
                return; // not in a common visual ancestor - transient, e.g. mid-teardown
            }

            // Arrange passes happen often; an unchanged target returns here and does not restart a
            // running slide.
            if (_thumbPlaced && (target == _thumbTarget))
                return;

            // Top and height are set directly; only left and width slide.
            slide = slide && _thumbPlaced && (Math.Abs(target.Height - _thumbTarget.Height) < 0.5)
                && SystemParameters.ClientAreaAnimation;

            _thumbTarget = target;
            _thumb.Visibility = Visibility.Visible;
            // Height and top always jump. The slide condition above allows a slide only when the
            // height barely changes (less than 0.5 apart).
            _thumb.Height = target.Height;
            Canvas.SetTop(_thumb, target.Y);

            if (slide == false)
            {
                // An animation, including one holding its end value, overrides a local value.
                // Removing both animations lets the values set below take effect.
                _thumb.BeginAnimation(Canvas.LeftProperty, null);
                _thumb.BeginAnimation(FrameworkElement.WidthProperty, null);
                Canvas.SetLeft(_thumb, target.X);
                _thumb.Width = target.Width;
                _thumbPlaced = true;
                return;
            }

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

            // Without a From value, each animation starts at the thumb's current animated value,
            // so a slide interrupted midway continues from where the thumb is.
            _thumb.BeginAnimation(Canvas.LeftProperty,
                new DoubleAnimation(target.X, SlideDuration) { EasingFunction = ease });
            _thumb.BeginAnimation(FrameworkElement.WidthProperty,
                new DoubleAnimation(target.Width, SlideDuration) { EasingFunction = ease });
        }
    }

    /// <summary>A <see cref="SegmentedControl" /> segment; appearance is the control's template.</summary>
    public class SegmentedControlItem : ContentControl
    {
        /// <summary>
        /// A Value change reselects through the owner. A segment that is not inside a
        /// SegmentedControl has no owner, and nothing happens.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(object), typeof(SegmentedControlItem),
                new PropertyMetadata(null, new PropertyChangedCallback(
                    (d, e) => ((SegmentedControlItem) d).Owner?.UpdateItems())));

        /// <summary>A glyph for the segment.</summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(object), typeof(SegmentedControlItem), new PropertyMetadata(null));

        /// <summary>
        /// Read-only to callers; only the owning control sets it, through SetIsSelected.
        /// </summary>
        private static readonly DependencyPropertyKey IsSelectedPropertyKey =
            DependencyProperty.RegisterReadOnly("IsSelected", typeof(bool), typeof(SegmentedControlItem), new PropertyMetadata(false));
        public static readonly DependencyProperty IsSelectedProperty = IsSelectedPropertyKey.DependencyProperty;

        static SegmentedControlItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SegmentedControlItem), new FrameworkPropertyMetadata(typeof(SegmentedControlItem)));
            // The group handles the keyboard; segments are not tab stops in their own right.
            FocusableProperty.OverrideMetadata(typeof(SegmentedControlItem), new FrameworkPropertyMetadata(false));
        }

        /// <summary>The selection value this segment publishes; explicit if set, else <see cref="ContentControl.Content" />.</summary>
        public object Value
        {
            get => GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public object Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public bool IsSelected => (bool) GetValue(IsSelectedProperty);

        internal SegmentedControl Owner => ItemsControl.ItemsControlFromItemContainer(this) as SegmentedControl;

        internal void SetIsSelected(bool value) => SetValue(IsSelectedPropertyKey, value);

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            SegmentedControl owner = Owner;

            if (owner == null)
                return;

            // Focus goes to the group, since segments cannot take focus; arrow keys then work from
            // the next key press.
            owner.Focus();
            owner.Choose(this);
            e.Handled = true;
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            // The content is the published value when Value is unset, so a content change can
            // change which segment is selected.
            Owner?.UpdateItems();
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new SegmentedControlItemAutomationPeer(this);
    }

    /// <summary>The group as one element: a selectable list of its segments.</summary>
    public class SegmentedControlAutomationPeer : FrameworkElementAutomationPeer, ISelectionProvider
    {
        public SegmentedControlAutomationPeer(SegmentedControl owner)
            : base(owner)
        {
        }

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.List;
        protected override string GetClassNameCore() => "SegmentedControl";

        public override object GetPattern(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.Selection ? (object) this : base.GetPattern(patternInterface);

        public bool CanSelectMultiple => false;
        public bool IsSelectionRequired => true;

        public IRawElementProviderSimple[] GetSelection()
        {
            SegmentedControlItem selected = ((SegmentedControl) Owner).SelectedContainer();
            AutomationPeer peer = (selected == null) ? null : UIElementAutomationPeer.CreatePeerForElement(selected);
            // Returns an empty array when no segment is selected or the segment has no peer.
            return (peer == null) ? new IRawElementProviderSimple[0] : new IRawElementProviderSimple[] { ProviderFromPeer(peer) };
        }
    }

    /// <summary>A segment as a selectable item: RadioButton-equivalent speech and selection state.</summary>
    public class SegmentedControlItemAutomationPeer : FrameworkElementAutomationPeer,
        ISelectionItemProvider, IInvokeProvider
    {
        public SegmentedControlItemAutomationPeer(SegmentedControlItem owner)
            : base(owner)
        {
        }

        private SegmentedControlItem Item => (SegmentedControlItem) Owner;

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.RadioButton;
        protected override string GetClassNameCore() => "SegmentedControlItem";

        // Content values of non-string types (enum members, types) have no text of
        // their own - give them an AutomationProperties.Name.
        protected override string GetNameCore()
        {
            string name = base.GetNameCore();

            if (string.IsNullOrEmpty(name) == false)
                return name;

            if (Item.Content is string text)
                return text;

            // Falls back to a string ToolTip, else to an empty name.
            return (Item.ToolTip as string) ?? string.Empty;
        }

        public override object GetPattern(PatternInterface patternInterface) =>
            (patternInterface == PatternInterface.SelectionItem || patternInterface == PatternInterface.Invoke)
                ? (object) this : base.GetPattern(patternInterface);

        public bool IsSelected => Item.IsSelected;
        public IRawElementProviderSimple SelectionContainer
        {
            get
            {
                SegmentedControl owner = Item.Owner;
                AutomationPeer peer = (owner == null) ? null : UIElementAutomationPeer.CreatePeerForElement(owner);
                return (peer == null) ? null : ProviderFromPeer(peer);
            }
        }

        /// <summary>
        /// With a single selection, selecting and adding to the selection both mean choosing this
        /// segment.
        /// </summary>
        public void Select() => Invoke();
        public void AddToSelection() => Invoke();
        public void RemoveFromSelection() { } // a capsule always has a selection

        // Activation requested through UI Automation.
        public void Invoke()
        {
            // UI Automation expects ElementNotEnabledException when a disabled element is invoked.
            if (IsEnabled() == false)
                throw new ElementNotEnabledException();

            Item.Owner?.Choose(Item);
        }
    }
}
