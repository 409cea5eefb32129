using System;
using System.Threading;
using System.Threading.Tasks;
using Ixvanix.Common;
using Ixvanix.Common.Storage;
using Ixvanix.Models.Models;
using Ixvanix.Models.Models.Misc;
using Ixvanix.Requests.Models.ChromeNotifications;
using Ixvanix.Requests.Models.DataCleanup;
using Ixvanix.Requests.Models.UserFeedback;
using Ixvanix.Requests.Notifications.ChromeNotifications;
using MediatR;
using Microsoft.Extensions.Logging;

/// <summary>
/// Turns a request for a chrome notification into the notification the notification centre shows.
/// </summary>
internal sealed class AddNotificationRequestHandler(ITriggerService triggerService, ILogger<AddNotificationRequestHandler> logger)
    : BaseRequestHandler(logger), IRequestHandler<AddNotificationRequest>
{
    public async Task<Unit> Handle(AddNotificationRequest request, CancellationToken cancellationToken)
    {
        await triggerService.Push(new ChromeNotificationAdded
        {
            Notification = new ChromeNotification { Type = request.Type, Title = request.Title, Content = request.Content, Time = DateTime.Now }
        });
        return Unit.Value;
    }
}

/// <summary>
/// Settings > Reset all data: the settings go back to their defaults and the stored notes are dropped.
/// </summary>
internal sealed class CleanAllDataCommandHandler(ISettingService settingService, IStorageService storageService, ILogger<CleanAllDataCommandHandler> logger)
    : BaseRequestHandler(logger), IRequestHandler<CleanAllDataCommand>
{
    public Task<Unit> Handle(CleanAllDataCommand request, CancellationToken cancellationToken)
    {
        settingService.ResetSettings();
        storageService.GetDatabase("main").DropCollection(nameof(NoteItem));
        return Task.FromResult(Unit.Value);
    }
}

/// <summary>
/// Posts the rating dialog's feedback to the service, the way error reports are posted.
/// </summary>
internal sealed class SendUserFeedbackCommandHandler(IMessageSender messageSender, ILogger<SendUserFeedbackCommandHandler> logger)
    : BaseRequestHandler(logger), IRequestHandler<SendUserFeedbackCommand>
{
    public async Task<Unit> Handle(SendUserFeedbackCommand request, CancellationToken cancellationToken)
    {
        var text = $"{request.Message}\nDesign: {request.RatingDesign}\nPerformance: {request.RatingPerformance}\nFunctionality: {request.RatingFunctionality}";
        await messageSender.SendMessage(text, false, null);
        return Unit.Value;
    }
}
