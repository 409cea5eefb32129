/*
 * Field-less MediatR command with no response, so the type itself is the signal.
 */
using MediatR;

namespace Ixvanix.Requests.Models.NoteEncryption;

public class LockNotesCommand : IRequest
{
}
