/*
 * Defines UiMessage, a text message flagged as error, warning or info through its factory methods,
 * and MessageControl, which displays a list of them. MessageControl watches the bound Items
 * collection. Whenever Items, AutoHide or a notifying collection's contents change,
 * UpdateVisibility recomputes whether the control is shown.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace NeatView.Controls;

/// <summary>
/// Each factory sets exactly one of the three flags, and the private setters keep them fixed after
/// creation.
/// </summary>
public class UiMessage
{
    public bool IsWarning { get; private set; }
    public bool IsInfo { get; private set; }
    public bool IsError { get; private set; }

    public string Msg { get; private set; }


    public static UiMessage AsError(string msg)
    {
        return new UiMessage { Msg = msg, IsError = true };
    }

    public static UiMessage AsWarning(string msg)
    {
        return new UiMessage { Msg = msg, IsWarning = true };
    }

    public static UiMessage AsInfo(string msg)
    {
        return new UiMessage { Msg = msg, IsInfo = true };
    }

    /// <summary>
    /// Returns the bare text, so a UiMessage shown without a data template displays just its
    /// message.
    /// </summary>
    public override string ToString()
    {
        return Msg;
    }
}

/// <summary>
/// Interaction logic for MessageControl.xaml
/// </summary>
public partial class MessageControl
{
    public static readonly DependencyProperty ItemsProperty =
        DependencyProperty.Register(nameof(Items), typeof(IEnumerable<UiMessage>), typeof(MessageControl),
            new PropertyMetadata(null, OnItemsChanged));

    public static readonly DependencyProperty AutoHideProperty =
        DependencyProperty.Register(nameof(AutoHide), typeof(bool), typeof(MessageControl),
            new PropertyMetadata(false, OnAutoHideChanged));

    /// <summary>
    /// Defaults to 390 device-independent units.
    /// </summary>
    public static readonly DependencyProperty MessageWidthProperty =
        DependencyProperty.Register(nameof(MessageWidth), typeof(double), typeof(MessageControl),
            new PropertyMetadata(390.0));

    public MessageControl()
    {
        InitializeComponent();
    }

    public IEnumerable<UiMessage> Items
    {
        get => (IEnumerable<UiMessage>)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public bool AutoHide
    {
        get => (bool)GetValue(AutoHideProperty);
        set => SetValue(AutoHideProperty, value);
    }

    public double MessageWidth
    {
        get => (double)GetValue(MessageWidthProperty);
        set => SetValue(MessageWidthProperty, value);
    }

    /// <summary>
    /// Moves the CollectionChanged subscription from the old collection to the new one, so a
    /// replaced collection no longer triggers updates. Collections that don't notify are checked
    /// only here and when AutoHide changes.
    /// </summary>
    private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (MessageControl)d;

        if (e.OldValue is INotifyCollectionChanged oldCollection)
            oldCollection.CollectionChanged -= control.OnCollectionChanged;

        if (e.NewValue is INotifyCollectionChanged newCollection)
            newCollection.CollectionChanged += control.OnCollectionChanged;

        control.UpdateVisibility();
    }

    private static void OnAutoHideChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (MessageControl)d;
        control.UpdateVisibility();
    }

    private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateVisibility();
    }

    /// <summary>
    /// With AutoHide off the control is always visible, even with no items; with it on, the control
    /// collapses when Items is null or empty.
    /// </summary>
    private void UpdateVisibility()
    {
        if (!AutoHide)
        {
            Visibility = Visibility.Visible;
            return;
        }

        var hasItems = Items != null && Items.Any();
        Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
    }
}
