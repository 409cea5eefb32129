/*
 * Two parameterless methods map onto two field-less MediatR commands: ResetCache sends
 * CleanCacheCommand and ResetSettings sends CleanAllDataCommand, each returning Send's task
 * unawaited.
 */
using Ixvanix.Requests.Models.DataCleanup;
using MediatR;
using System.Threading.Tasks;

namespace Ixvanix.Requests.Requests.Implementation;

public class DataCleanUpRequestsService(IMediator mediator) : RequestServiceBase(mediator), IDataCleanUpRequestsService
{
    public Task ResetCache()
    {
        return Mediator.Send(new CleanCacheCommand());
    }

    public Task ResetSettings()
    {
        return Mediator.Send(new CleanAllDataCommand());
    }
}
