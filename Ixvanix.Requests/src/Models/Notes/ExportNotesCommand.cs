/*
 * Response-less MediatR command carrying a file path, a list of note ids, an optional password and
 * optional NoteExportItem entries.
 */
using Ixvanix.Models.Models;
using MediatR;
using System.Collections.Generic;

namespace Ixvanix.Requests.Models.Notes;

public class ExportNotesCommand : IRequest
{
    public string FilePath { get; set; }
    public string? Password { get; set; }
    public IList<string> NoteIds { get; set; }
    public IList<NoteExportItem>? Items { get; set; }
}
