/*
 * Response-less MediatR command carrying a new password, salt and verifier, with no
 * current-password field.
 */
using MediatR;

namespace Ixvanix.Requests.Models.NoteEncryption;

public class SetEncryptionPasswordCommand : IRequest
{
    public string NewPassword { get; set; }
    public string NewSalt { get; set; }
    public string NewPasswordVerifier { get; set; }
}
