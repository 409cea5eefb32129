/*
 * MediatR request answered with a NoteItem, carrying a name, a category and a source dialog Guid.
 */
using Ixvanix.Models.Models.Misc;
using MediatR;
using System;

namespace Ixvanix.Requests.Models.Notes;

public class CreateNoteRequest : IRequest<NoteItem>
{
    public string Name { get; set; }
    public string Category { get; set; }
    public Guid SourceDialogId { get; set; }
}
