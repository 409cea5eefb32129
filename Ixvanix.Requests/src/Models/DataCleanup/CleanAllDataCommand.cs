/*
 * Field-less MediatR request with no response, so sending it is the whole message.
 */
using MediatR;

namespace Ixvanix.Requests.Models.DataCleanup;

public class CleanAllDataCommand : IRequest
{
}
