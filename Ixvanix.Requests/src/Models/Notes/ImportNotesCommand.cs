/*
 * MediatR command answered with an int, carrying a file path plus an optional password, note-name
 * list and category.
 */
using MediatR;
using System.Collections.Generic;

namespace Ixvanix.Requests.Models.Notes;

public class ImportNotesCommand : IRequest<int>
{
    public string FilePath { get; set; }
    public string? Password { get; set; }
    public IList<string>? NoteNames { get; set; }
    public string? Category { get; set; }
}
