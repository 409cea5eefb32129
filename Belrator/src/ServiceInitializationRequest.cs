using Ixvanix.Models.Attributes;
using Ixvanix.Requests.Models;

/// <summary>
/// Startup request; 51 orders it right after InitializeSettingsRequest (50), which sets up the databases.
/// </summary>
[OrderPriority(51)]
public sealed class ServiceInitializationRequest : IInitializeServiceRequest
{
}
