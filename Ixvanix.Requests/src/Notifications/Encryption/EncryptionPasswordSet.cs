/*
 * MediatR notification carrying only a new password string.
 */
using MediatR;

namespace Ixvanix.Requests.Notifications.Encryption;

public class EncryptionPasswordSet : INotification
{
    public string NewPassword { get; set; }
}
