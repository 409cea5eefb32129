/*
 * Empty MediatR notification with no data, so publishing it only signals its handlers.
 */
using MediatR;

internal sealed class AppNotification : INotification
{
}
