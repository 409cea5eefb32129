/*
 * MediatR notification wrapping one ChromeNotification for every registered handler to receive.
 */
using MediatR;
using Ixvanix.Models.Models;

namespace Ixvanix.Requests.Notifications.ChromeNotifications;

public class ChromeNotificationAdded : INotification
{
    public ChromeNotification Notification { get; set; }
}
