/*
 * Response-less MediatR command that identifies a note by its string Id alone.
 */
using MediatR;

namespace Ixvanix.Requests.Models.Notes;

public class DeleteNoteCommand : IRequest
{
    public string Id { get; set; }
}
