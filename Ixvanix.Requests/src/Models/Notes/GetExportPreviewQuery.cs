/*
 * MediatR query carrying a file path and an optional password, answered with NoteExportItem
 * entries.
 */
using Ixvanix.Models.Models;
using MediatR;
using System.Collections.Generic;

namespace Ixvanix.Requests.Models.Notes;

public class GetExportPreviewQuery : IRequest<List<NoteExportItem>>
{
    public string FilePath { get; set; }
    public string? Password { get; set; }
}
