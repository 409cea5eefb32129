/*
 * MediatR command carrying one password string, answered with a bool.
 */
using MediatR;

namespace Ixvanix.Requests.Models.NoteEncryption;

public class UnlockNotesCommand : IRequest<bool>
{
    public string Password { get; set; }
}
