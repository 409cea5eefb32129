/*
 * Field-less MediatR request answered with a list of NoteItem entries.
 */
using Ixvanix.Models.Models.Misc;
using MediatR;
using System.Collections.Generic;

namespace Ixvanix.Requests.Models.Notes;

public class GetAllNotesRequests : IRequest<List<NoteItem>>
{
}
