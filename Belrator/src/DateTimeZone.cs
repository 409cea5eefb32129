/// <summary>
/// The time zone the user chose in the common settings, set by StartupSyncJob at start-up.
/// </summary>
internal static class DateTimeZone
{
    public static string TimeZoneId { get; set; }
}
