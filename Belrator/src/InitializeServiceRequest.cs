/*
 * A request with no data; its attribute gives it order priority 1001.
 */
using MediatR;
using Ixvanix.Models.Attributes;
using Ixvanix.Requests.Models;

[OrderPriority(1001)]
public sealed class InitializeServiceRequest : IInitializeServiceRequest
{
    public InitializeServiceRequest() { }
}
