/*
 * Empty initialization request for settings, ordered by priority 50; it carries no data.
 */
using Ixvanix.Models.Attributes;
using Ixvanix.Requests.Models;
using MediatR;

[OrderPriority(50)]
public sealed class InitializeSettingsRequest : IInitializeServiceRequest, IRequest
{
}
