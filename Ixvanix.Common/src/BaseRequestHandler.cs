/*
 * Abstract base that keeps the logger passed in, for derived request handlers.
 */
using Microsoft.Extensions.Logging;

namespace Ixvanix.Common
{
    public abstract class BaseRequestHandler
    {
        protected BaseRequestHandler(ILogger logger)
        {
            Logger = logger;
        }

        protected ILogger Logger { get; }
    }
}
