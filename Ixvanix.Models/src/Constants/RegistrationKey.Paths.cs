/*
 * A relative registry subkey path; it names no hive, so callers choose one.
 */
namespace Ixvanix.Models.Constants
{
    public static partial class RegistrationKey
    {
        public const string ApplicationPath = @"Software\Belrator";
    }
}
