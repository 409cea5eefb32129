/*
 * Plain data holder for one notification: its severity type, title, text content and timestamp.
 */
using Ixvanix.Models.Enums;
using System;

namespace Ixvanix.Models.Models
{
    public class ChromeNotification
    {
        public ChromeNotificationType Type { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }

        public DateTime Time { get; set; }

    }
}
