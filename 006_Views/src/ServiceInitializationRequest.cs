using Ixvanix.Models.Attributes;
using Ixvanix.Requests.Models;

/// <summary>
/// Startup request; 50 is the priority used to order it among other initialization requests.
/// </summary>
[OrderPriority(50)]
public sealed class ServiceInitializationRequest : IInitializeServiceRequest
{
}
