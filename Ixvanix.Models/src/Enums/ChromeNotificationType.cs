/*
 * Severity levels for a notification, from Information to Error.
 */
namespace Ixvanix.Models.Enums
{
    public enum ChromeNotificationType
    {
        Information, Warning, Error
    }
}
