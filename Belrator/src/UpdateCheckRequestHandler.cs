using System.Threading;
using System.Threading.Tasks;
using Ixvanix.App.Services;
using Ixvanix.Common;
using Ixvanix.Models.Settings;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

internal sealed class
    UpdateCheckRequestHandler : BaseRequestHandler, IRequestHandler<InitializeServiceRequest>,
    IRequestHandler<InitializeServiceRequest, Unit>
{
    private readonly IUpdateService _updateService;
    private readonly ISchedulerService _schedulerService;
    private readonly ISettingService _settingService;

    /// <summary>
    /// Only the setting, update and scheduler services are kept. The cache loader and configuration
    /// are accepted but not stored.
    /// </summary>
    public UpdateCheckRequestHandler(ICacheLoader cacheLoader, ISettingService settingService,
        IUpdateService updateService, IConfiguration configuration, ISchedulerService schedulerService,
        ILogger<InitializeServiceRequest> logger) :
        base(logger)
    {
        _settingService = settingService;
        _updateService = updateService;
        _schedulerService = schedulerService;
    }

    public async Task<Unit> Handle(InitializeServiceRequest request, CancellationToken cancellationToken)
    {
        // Jobs must be registered before StartJobs runs, so keep this order.
        await ScheduledJobs.RegisterJobs(_schedulerService);
        await ScheduledJobs.StartJobs(_schedulerService);
        // The update check is started but not awaited, so Handle returns once the jobs are
        // started. Errors from the check never reach the caller. A newer version found is
        // applied at once when updates install automatically.
        Task.Run(async () =>
        {
            await _updateService.CheckForUpdates();
            if (_settingService.GetSettings<SettingsCommon>().AutoUpdates && _updateService.NewUpdateVersion != null)
                await _updateService.Update();
        });

        return await Task.FromResult(Unit.Value);
    }
}
