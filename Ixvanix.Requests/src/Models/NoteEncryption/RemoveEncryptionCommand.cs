/*
 * Response-less MediatR command carrying only the current password as a string.
 */
using MediatR;

namespace Ixvanix.Requests.Models.NoteEncryption;

public class RemoveEncryptionCommand : IRequest
{
    public string CurrentPassword { get; set; }
}
