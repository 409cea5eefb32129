/*
 * Handles the service initialization request. It starts HTTP server setup without waiting for it,
 * awaits the cache loader, and then sets the image cache folder from the "ImageTempDir"
 * configuration value. The bundled "cache-images" folder is copied there only if the destination
 * is missing or has no top-level files. The folder must be set before EnsureImageCache runs,
 * because that method reads it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixvanix.App.Services;
using Ixvanix.Common;
using Ixvanix.Common.Helpers;
using Autofac;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NeatView.Controls;

internal class ImageCacheWarmupHandler(ICacheLoader cacheLoader, ISettingService settingService,
    IUpdateService updateService, IConfiguration configuration, ISchedulerService schedulerService, ILogger<ImageCacheWarmupHandler> logger)
    : BaseRequestHandler(logger), IRequestHandler<ServiceInitializationRequest>
{
    private readonly IConfiguration configuration = configuration;
    private readonly ICacheLoader cacheLoader = cacheLoader;

    public async Task<Unit> Handle(ServiceInitializationRequest request, CancellationToken cancellationToken)
    {
        // The task is not awaited, so cache loading proceeds while server initialization runs.
        Task.Run(
            () => HttpServerStartup.InitializeAsync()
            , cancellationToken);

        await cacheLoader.Load();

        CachedImage.ImageCacheFolder = configuration["ImageTempDir"];
        EnsureImageCache();
        return await Task.FromResult(Unit.Value);
    }

    private void EnsureImageCache()
    {
        try
        {
            var destinationFolder = CachedImage.ImageCacheFolder;
            // This relative path resolves against the current working directory; without it there
            // is nothing to copy.
            if (!Directory.Exists("cache-images"))
            {
                return;
            }

            // Only top-level files count, so a destination holding only subfolders is still copied
            // into.
            if (Directory.Exists(destinationFolder) && Directory.GetFiles(destinationFolder).Any())
            {
                return;
            }

            Utils.Copy("cache-images", destinationFolder);

        }
        catch (Exception e)
        {
            // Errors are logged as warnings and swallowed, so initialization still completes.
            Logger.LogWarning(e, "Ensure Image Cache");
        }
    }
}
