/*
 * Handles a FinalizeRequest by having the injected cache loader save the cache and then returning
 * Unit. An exception thrown by Save propagates to whoever sent the request.
 */
using System.Threading;
using System.Threading.Tasks;
using Ixvanix.App.Services;
using Ixvanix.Common;
using MediatR;
using Microsoft.Extensions.Logging;

internal sealed class SaveCacheRequestHandler : BaseRequestHandler, IRequestHandler<FinalizeRequest>, IRequestHandler<
    FinalizeRequest, Unit>
{
    public SaveCacheRequestHandler(ICacheLoader cacheLoader, ILogger<SaveCacheRequestHandler> logger) : base(logger)
    {
        this.cacheLoader = cacheLoader;
    }

    public async Task<Unit> Handle(FinalizeRequest request, CancellationToken cancellationToken)
    {
        await this.cacheLoader.Save();
        // Task.FromResult has already completed, so this await returns Unit.Value immediately.
        return await Task.FromResult(Unit.Value);
    }

    private readonly ICacheLoader cacheLoader;
}
