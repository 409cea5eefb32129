/*
 * Exception type that carries only a message string and adds no members beyond its constructor.
 */
using System;

namespace Ixvanix.Common.Exceptions
{
    public class FriendlyException : Exception
    {
        public FriendlyException(string msg) : base(msg)
        {
        }
    }
}
