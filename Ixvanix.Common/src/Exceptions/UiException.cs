using System;

namespace Ixvanix.Common.Exceptions
{
    // thrown when we return ui error to users
    public class UiException : Exception
    {
        /// <summary>
        /// Only the message is stored. No underlying exception is attached.
        /// </summary>
        public UiException(string msg) : base(msg)
        {
        }
    }
}
