using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight;
using Ixvanix.Common;
using Ixvanix.Requests.Notifications.ChromeNotifications;
using NeatView.Misc;
using Views;

public sealed partial class NotificationCenterViewModel : ViewModelBase, IBuildUpInitialize
{
    private bool hasUnreadNotifications;
    private NotificationPopup popup;
    private bool isOpen;
    private ITriggerService triggerService;
    private ObservableCollection<ChromeNotificationViewModel> items;

    public NotificationCenterViewModel()
    {
        Items = new ObservableCollection<ChromeNotificationViewModel>();
    }

    public ITriggerService TriggerService
    {
        get => triggerService;
        set => triggerService = value;
    }

    public bool IsOpen
    {
        get => isOpen;
        set
        {
            // Setting the same value does nothing, so the popup is not rebuilt or shown again.
            if (value == isOpen) return;
            isOpen = value;
            RaisePropertyChanged("IsOpen");
            UpdatePopup();
        }
    }

    public ObservableCollection<ChromeNotificationViewModel> Items
    {
        get => items;
        private set => items = value;
    }

    public bool HasUnreadNotifications
    {
        get => hasUnreadNotifications;
        set
        {
            if (value == hasUnreadNotifications) return;
            hasUnreadNotifications = value;
            RaisePropertyChanged("HasUnreadNotifications");
        }
    }

    public void OnBuiltUp()
    {
        TriggerService.Subscribe<ChromeNotificationAdded>(this, OnNotificationAdded);
    }

    private void OnNotificationAdded(ChromeNotificationAdded notification)
    {
        // New items are added on the UI thread, because Items is bound to the view.
        GuiUtils.Invoke(new Action(new NotificationAddedClosure { Owner = this, notification = notification }.Apply), true);

        // The unread mark is set only while the center is closed.
        if (!IsOpen)
            HasUnreadNotifications = true;
    }

    private void UpdatePopup()
    {
        // Opening the center counts as reading everything in it.
        if (IsOpen)
            HasUnreadNotifications = false;

        var overlay = PopupService.GetOverlay();
        // The popup is made once, on the first toggle, and kept in the overlay from then on.
        if (popup == null)
        {
            popup = new NotificationPopup
            {
                Visibility = Visibility.Collapsed,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 20, 180, 0),
                DataContext = this
            };
            overlay.Add(popup);
            // When the overlay closes everything else, the center closes too; closing the popup
            // itself is ignored.
            NeatView.Misc.PopupService.GetOverlay().ClosedAll += OnOverlayClosedAll;
        }
        if (IsOpen)
        {
            // Other overlay popups are hidden so that only this one shows.
            overlay.HideAll(popup);
            popup.Visibility = Visibility.Visible;
            overlay.ShowClosingBorder();
            return;
        }

        // Hidden rather than Collapsed once it has been shown.
        popup.Visibility = Visibility.Hidden;
        overlay.HideClosingBorder();
    }

    private void OnOverlayClosedAll(object sender, UIElement element)
    {
        if (element == popup)
            return;
        IsOpen = false;
    }

    private sealed partial class NotificationAddedClosure
    {
        public NotificationCenterViewModel Owner;
        public ChromeNotificationAdded notification;
    }
}

public sealed partial class NotificationCenterViewModel
{
    private sealed partial class NotificationAddedClosure
    {
        public void Apply()
        {
            Owner.Items.Add(new ChromeNotificationViewModel(notification.Notification));
        }
    }
}
