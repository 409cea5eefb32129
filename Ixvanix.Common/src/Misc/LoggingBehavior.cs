/*
 * Wraps each MediatR request in a pipeline step that logs its type name at debug level before
 * calling the next step, and logs any exception with the request name before passing it on
 * unchanged.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvanix.Common.Misc
{
    /// <summary>
    /// Logs each request as it is handled, and a failing one before the error goes on.
    /// </summary>
    public class LoggingBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    {
        private readonly ILogger<LoggingBehavior<TRequest, TResponse>> _logger;

        public LoggingBehavior(ILogger<LoggingBehavior<TRequest, TResponse>> logger)
        {
            _logger = logger;
        }

        public async Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken, RequestHandlerDelegate<TResponse> next)
        {
            _logger.LogDebug("Handling {Request}", typeof(TRequest).Name);
            try
            {
                return await next();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Request {Request} failed", typeof(TRequest).Name);
                // A bare throw keeps the original stack trace, so callers see the handler's own
                // exception.
                throw;
            }
        }
    }
}
