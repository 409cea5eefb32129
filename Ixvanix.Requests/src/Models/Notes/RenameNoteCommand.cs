/*
 * Response-less MediatR command carrying a note Id, a Name and an optional Category.
 */
using MediatR;

namespace Ixvanix.Requests.Models.Notes;

public class RenameNoteCommand : IRequest
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string? Category { get; set; }
}
