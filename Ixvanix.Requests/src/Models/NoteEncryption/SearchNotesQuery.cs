/*
 * MediatR query carrying one search string, answered with a list of NoteSearchResult items.
 */
using Ixvanix.Models.Models.Misc;
using MediatR;
using System.Collections.Generic;

namespace Ixvanix.Requests.Models.NoteEncryption;

public class SearchNotesQuery : IRequest<List<NoteSearchResult>>
{
    public string Query { get; set; }
}
