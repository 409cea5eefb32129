/*
 * Initialization request with priority 40, ahead of unattributed requests at 1000.
 */
using Ixvanix.Models.Attributes;
using Ixvanix.Requests.Models;
using MediatR;

namespace Ixvanix.Common.Models
{
    [OrderPriority(40)]
    public class InitializeCommonRequest : IInitializeServiceRequest { }
}
