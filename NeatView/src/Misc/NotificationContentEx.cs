/*
 * Adds an arbitrary Icon object to Notifications.Wpf toast content.
 */
using Notifications.Wpf;
using Notifications.Wpf.Controls;

namespace NeatView.Misc
{
    public class NotificationContentEx : NotificationContent
    {
        public object Icon { get; set; }
    }
}
