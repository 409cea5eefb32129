/*
 * A scheduled startup job that applies the configured time zone, asks Windows Time on this machine
 * to resync, and checks whether settings are already initialized. The time sync and the settings
 * check log their failures instead of throwing.
 */
using System;
using System.Threading.Tasks;
using Ixvanix.Common;
using Ixvanix.Common.Jobs;
using Ixvanix.Models.Settings;
using Microsoft.Extensions.Logging;
using NeatView.Converters;
using Quartz;
using Microsoft.Extensions.DependencyInjection;

internal sealed class StartupSyncJob : BaseScheduledJob<UpdateCheckJobParameters>
{
    private readonly ISettingService settingService;
    private readonly IItemProcessor itemProcessor;

    public StartupSyncJob(ILogger<StartupSyncJob> logger, ISettingService settingService, IItemProcessor itemProcessor) : base(logger)
    {
        this.settingService = settingService;
        this.itemProcessor = itemProcessor;
    }

    protected override Task Execute(UpdateCheckJobParameters parameters, IJobExecutionContext context)
    {
        // The zone is read from settings on every run, so a changed zone takes effect the next
        // time the job fires.
        DateTimeZone.TimeZoneId = settingService.GetSettings<SettingsCommon>().TimeZone;
        SyncTime();
        EnsureDefaultExchange();
        return Task.CompletedTask;
    }

    private void SyncTime()
    {
        try
        {
            // Targets the local machine by name. An exception is logged as an error and the job
            // carries on.
            TimeSyncNative.W32TimeSyncNow(Environment.MachineName, true, 8u);
        }
        catch (Exception exception)
        {
            base.Logger.LogError(exception, "Sync time");
        }
    }

    private async Task EnsureDefaultExchange()
    {
        try
        {
            // Returns at once on an already initialized install; a settings read that throws is
            // logged as a warning.
            if (settingService.GetSettings<SettingsCommon>().IsInitialized)
                return;
        }
        catch (Exception exception)
        {
            base.Logger.LogWarning(exception, "Error adding default exchange on first launch");
        }
    }
}
