using MediatR;

namespace Ixvanix.Requests.Models;

/// <summary>
/// Sent once for each module when the services start, in OrderPriority order.
/// </summary>
public interface IInitializeServiceRequest : IRequest { }

/// <summary>
/// Sent once for each module when the services shut down.
/// </summary>
public interface IFinalizeServiceRequest : IRequest { }
