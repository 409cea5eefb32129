/*
 * Defines the Account key as ApplicationPath followed by a backslash and Account.
 */
namespace Ixvanix.Models.Constants
{
    public static partial class RegistrationKey
    {
        public static string Account = $@"{ApplicationPath}\Account";
    }
}
