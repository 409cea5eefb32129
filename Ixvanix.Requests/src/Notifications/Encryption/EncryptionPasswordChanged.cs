/*
 * MediatR notification carrying both the old and the new password strings.
 */
using MediatR;

namespace Ixvanix.Requests.Notifications.Encryption;

public class EncryptionPasswordChanged : INotification
{
    public string OldPassword { get; set; }
    public string NewPassword { get; set; }
}
