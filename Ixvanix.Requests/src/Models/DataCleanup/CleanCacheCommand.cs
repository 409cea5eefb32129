/*
 * Field-less, response-less MediatR request, told apart from CleanAllDataCommand only by its type.
 */
using MediatR;

namespace Ixvanix.Requests.Models.DataCleanup;

public class CleanCacheCommand : IRequest
{
}
