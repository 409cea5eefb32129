/*
 * Response-less MediatR request carrying a notification type, a title and a content string.
 */
using Ixvanix.Models.Enums;
using MediatR;

namespace Ixvanix.Requests.Models.ChromeNotifications;

public class AddNotificationRequest : IRequest
{
    public ChromeNotificationType Type { get; set; }
    public string Title { get; set; }
    public string Content { get; set; }
}
