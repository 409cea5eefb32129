/*
 * Holds two window-message name strings as compile-time constants.
 */
namespace Ixvanix.Models.Constants
{
    public static class WndMessageName
    {
        public const string Open = "WND_IXVANIX_OPEN";
        public const string OpenFile = "WND_BELRATOR_OPEN_FILE";
    }
}
