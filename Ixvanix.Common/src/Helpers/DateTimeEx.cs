using System;

namespace Ixvanix.Common.Helpers
{
    /// <summary>
    /// The app's clock. No time server is queried, so it follows the system clock, which the
    /// start-up job syncs.
    /// </summary>
    public static class DateTimeEx
    {
        public static DateTime UtcNow => DateTime.UtcNow;

        public static void Init()
        {
        }
    }
}
