/*
 * MediatR query keyed by one note id, answered with a string.
 */
using MediatR;

namespace Ixvanix.Requests.Models.NoteEncryption;

public class GetNoteContentQuery : IRequest<string>
{
    public string NoteId { get; set; }
}
