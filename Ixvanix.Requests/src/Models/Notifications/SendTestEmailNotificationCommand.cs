/*
 * Field-less MediatR command with an empty primary constructor, answered with a string.
 */
using MediatR;

namespace Ixvanix.Requests.Models.Notifications;

public class SendTestEmailNotificationCommand() : IRequest<string>
{
}
