/*
 * MediatR notification with no data, for events that need no payload.
 */
using MediatR;

internal sealed class EmptyNotification : INotification
{
}
