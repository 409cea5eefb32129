/*
 * Read-only wrapper that exposes a notification's title, type, content and time for binding, with
 * Time giving the stored time as a short time string under the current culture.
 */
using System;
using GalaSoft.MvvmLight;
using Ixvanix.Models.Enums;
using Ixvanix.Models.Models;

namespace Views
{
    public sealed class ChromeNotificationViewModel : ViewModelBase
    {
        private readonly ChromeNotification _notification;

        public ChromeNotificationViewModel(ChromeNotification notification)
        {
            _notification = notification;
        }
        public string Title => _notification.Title;
        public ChromeNotificationType Type => _notification.Type;
        public string Content => _notification.Content;
        public DateTime DateTime => _notification.Time;
        /// <summary>
        /// Computed on every get and raises no change notification.
        /// </summary>
        public string Time => DateTime.ToShortTimeString();
    }
}
