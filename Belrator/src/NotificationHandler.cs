/*
 * Handles EmptyNotification for MediatR. Handle returns an already completed task without using
 * the injected item processor, so publishing that notification does no work here.
 */
using System.Threading.Tasks;
using System.Threading;
using MediatR;

internal sealed class NotificationHandler(IItemProcessor itemProcessor) : INotificationHandler<EmptyNotification>
{
    private readonly IItemProcessor _itemProcessor = itemProcessor;

    public async Task Handle(EmptyNotification notification, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }
}
