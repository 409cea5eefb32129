/*
 * MediatR command carrying NoteExportItem entries and an optional category, answered with a list
 * of NoteItem results.
 */
using Ixvanix.Models.Models;
using Ixvanix.Models.Models.Misc;
using MediatR;
using System.Collections.Generic;

namespace Ixvanix.Requests.Models.Notes;

public class ImportNoteItemsCommand : IRequest<List<NoteItem>>
{
    public IList<NoteExportItem> Items { get; set; }
    public string? Category { get; set; }
}
