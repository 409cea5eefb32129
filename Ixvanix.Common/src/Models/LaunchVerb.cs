/*
 * Empty abstract base class with no members of its own.
 */
namespace Ixvanix.Common.Models
{
    public abstract class LaunchVerb
    {

    }
}
