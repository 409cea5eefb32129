/*
 * Response-less MediatR command whose Id is set once through the primary constructor and cannot be
 * reassigned.
 */
using MediatR;

namespace Ixvanix.Requests.Models.Notes;

public class ToggleNoteStarCommand(string id) : IRequest
{
    public string Id { get; } = id;
}
