/*
 * Shared base that stores the mediator that request services send their requests through.
 */
using MediatR;

namespace Ixvanix.Requests.Requests.Implementation;

public abstract class RequestServiceBase
{
    protected IMediator Mediator { get; }

    protected RequestServiceBase(IMediator mediator)
    {
        Mediator = mediator;
    }
}
