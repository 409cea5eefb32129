/*
 * Field-less MediatR command that returns no response value.
 */
using MediatR;

namespace Ixvanix.Requests.Models.Notifications;

public class SendTestTelegramNotificationCommand : IRequest
{
}
