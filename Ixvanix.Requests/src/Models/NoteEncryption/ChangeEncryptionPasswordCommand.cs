/*
 * Response-less MediatR command carrying the current password plus a new password, salt and
 * verifier, all as strings.
 */
using MediatR;

namespace Ixvanix.Requests.Models.NoteEncryption;

public class ChangeEncryptionPasswordCommand : IRequest
{
    public string CurrentPassword { get; set; }
    public string NewPassword { get; set; }
    public string NewSalt { get; set; }
    public string NewPasswordVerifier { get; set; }
}
