/*
 * Checks a remote release feed for a newer build of the running app and, on request, downloads and
 * applies it, reporting through the trigger service. CheckForUpdates and Update each create their
 * own UpdateManager, so they share no connection state. Both accept a release only when the feed
 * lists releases to apply and the newest one is above the entry assembly's version. The public
 * properties are the state that callers read: the found version, the download progress, whether an
 * update is running, and whether a new version has been applied.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Ixvanix.App.Services;
using Ixvanix.Common;
using Microsoft.Extensions.Logging;
using NuGet;
using Squirrel;

public sealed class AppUpdater: IUpdateService
{
    private readonly ITriggerService _triggerService;
    private readonly ILogger<AppUpdater> _logger;
    private readonly ISettingService _settingService;

    public AppUpdater(
        ITriggerService triggerService,
        ILogger<AppUpdater> logger,
        ISettingService settingService)
    {
        _triggerService = triggerService;
        _logger = logger;
        _settingService = settingService;
    }

    public bool IsUpdateInProgress { get; private set; }
    
    public bool IsNewVersionApplied { get; private set; }

    public int Progress { get; private set; }

    public string NewUpdateVersion { get; private set; }

    private SemanticVersion GetCurrentVersion()
    {
        var version = Assembly.GetEntryAssembly().GetName().Version;

        return new SemanticVersion(version.Major, version.Minor, version.Build, "");
    }

    public async Task CheckForUpdates()
    {
        // Waits five seconds before the first network call.
        await Task.Delay(5000);
        
        try
        {
            using var mgr = new UpdateManager(GetUpdateUrl(), null, null, null);

            var updateInfo = await mgr.CheckForUpdate();

            // All three checks must hold: a null result, an empty release list or a feed version
            // not above the current one all end without a notification or a change to
            // NewUpdateVersion.
            if (updateInfo != null &&
                updateInfo.ReleasesToApply?.Any() == true &&
                updateInfo.FutureReleaseEntry.Version > GetCurrentVersion())
            {
                NewUpdateVersion = updateInfo.FutureReleaseEntry.Version.ToString();
                
                await _triggerService.Push(new NotificationMessage(NewUpdateVersion));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Update module. Check updates");
            // Logs the error and then rethrows it, so the caller still sees the failure.
            throw;
        }
    }
    
    /// <summary>
    /// Runs the same check as CheckForUpdates again instead of reusing its result, and downloads
    /// and applies the release only if that check passes.
    /// </summary>
    public async Task Update()
    {
        try
        {
            IsUpdateInProgress = true;

            using var mgr = new UpdateManager(GetUpdateUrl(), null, null, null);

            var updateInfo = await mgr.CheckForUpdate();

            if (updateInfo != null &&
                updateInfo.ReleasesToApply?.Any() == true &&
                updateInfo.FutureReleaseEntry.Version > GetCurrentVersion())
            {
                await mgr.UpdateApp(SquirrelCallback);

                // Set only after UpdateApp has finished, and it is never reset to false
                // afterwards.
                IsNewVersionApplied = true;
            
                await _triggerService.Push(new EmptyNotification());
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Update module. Update");
            throw;
        }
        finally
        {
            // Resets the flag even when the check or the download throws.
            IsUpdateInProgress = false;
        }
    }

    private string GetUpdateUrl()
    {
        var url = AppServer.Url("https://app.example/updates");
        
        // A 32-bit process has "/x86" appended, so it reads a separate feed from a 64-bit one.
        if (!Environment.Is64BitProcess)
        {
            url += "/x86";
        }

        return url;
    }
    
    /// <summary>
    /// Squirrel calls this with each progress value. It stores the value in Progress and pushes it
    /// as a ValueNotification. The method is async void, so UpdateApp does not wait for the push to
    /// finish.
    /// </summary>
    private async void SquirrelCallback(int progress)
    {
        Progress = progress;

        var notification = new ValueNotification();
        notification.SetValue(progress);

        await _triggerService.Push(notification);
    }
}
