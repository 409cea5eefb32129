/*
 * Response-less MediatR command pairing a note id with a content string.
 */
using MediatR;

namespace Ixvanix.Requests.Models.NoteEncryption;

public class SetNoteContentCommand : IRequest
{
    public string NoteId { get; set; }
    public string Content { get; set; }
}
