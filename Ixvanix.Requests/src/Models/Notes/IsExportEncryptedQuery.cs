/*
 * MediatR query carrying one file path, answered with a bool.
 */
using MediatR;

namespace Ixvanix.Requests.Models.Notes;

public class IsExportEncryptedQuery : IRequest<bool>
{
    public string FilePath { get; set; }
}
