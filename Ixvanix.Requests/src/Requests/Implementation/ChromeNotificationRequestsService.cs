/*
 * A thin facade turns a typed Add call into an AddNotificationRequest and sends it through the
 * Mediator inherited from RequestServiceBase.
 */
using Ixvanix.Models.Enums;
using Ixvanix.Requests.Models.ChromeNotifications;
using MediatR;
using System.Threading.Tasks;

namespace Ixvanix.Requests.Requests.Implementation;

public class ChromeNotificationRequestsService(IMediator mediator) : RequestServiceBase(mediator), IChromeNotificationRequestsService
{
    public Task Add(ChromeNotificationType type, string title, string content)
    {
        // The Send task is returned without being awaited, so completion and any failure reach the
        // caller.
        return Mediator.Send(new AddNotificationRequest
        {
            Type = type,
            Title = title,
            Content = content
        });
    }
}
