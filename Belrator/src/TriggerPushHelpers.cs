/*
 * Extension methods that wrap a model type or a text in the matching notification object and push
 * it through a trigger service, one notification per call.
 */
using System;
using System.Threading.Tasks;
using Ixvanix.Common;
using Ixvanix.Common.Implementation;
using Ixvanix.Requests.Notifications.ChromeNotifications;

internal static class TriggerPushHelpers
{
    /// <summary>
    /// Announces that the settings for the given model type have changed.
    /// </summary>
    public static async Task PushType(this ITriggerService triggerService, Type modelType)
    {
        SettingsChangedTrigger trigger = new SettingsChangedTrigger();
        trigger.SetModelType(modelType);
        await triggerService.Push(trigger);
    }

    public static async Task PushMessage(this ITriggerService triggerService, string messageText)
    {
        TextNotification notification = new TextNotification();
        notification.SetText(messageText);
        await triggerService.Push(notification);
    }

    /// <summary>
    /// Unlike PushType, this sends a TypeNotification rather than a settings change trigger.
    /// </summary>
    public static async Task PushModel(this ITriggerService triggerService, Type modelType)
    {
        TypeNotification notification = new TypeNotification();
        notification.SetTargetType(modelType);
        await triggerService.Push(notification);
    }
}
