/*
 * MediatR notification carrying only the current password string.
 */
using MediatR;

namespace Ixvanix.Requests.Notifications.Encryption;

public class EncryptionRemoved : INotification
{
    public string CurrentPassword { get; set; }
}
