using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Ixvanix.Common;
using Ixvanix.Common.Implementation;

/// <summary>
/// The in-memory cache of the app (CacheService).
/// </summary>
public interface ICacheService
{
    T GetOrAdd<T>(string key, Func<T> factory);
    void Set(string key, object value);
    void Remove(string key);
    bool Exists(string key);
    void Clear();
    List<T> GetAllWithPrefix<T>(string prefix);
    T Get<T>(string key);
    List<KeyValuePair<string, object>> GetAllWithPrefixes(params string[] prefixes);
    void RemoveByPrefix(string prefix);
    bool ExistsByPrefix(string prefix);
    bool IsEmpty();
}

/// <summary>
/// Sends a user's message or error report to the service (IssueReporter).
/// </summary>
public interface IMessageSender
{
    Task SendMessage(string text, bool sendDebugLog, string email);
    Task SendMessage(string message);
}

/// <summary>
/// Processes pending items in the background (NotificationSender).
/// </summary>
public interface IItemProcessor { }

internal sealed class NotificationSender : IItemProcessor { }

/// <summary>
/// The version and the data folder of the running app.
/// </summary>
internal sealed class AppInfoService : IAppInfoService
{
    public string Version { get; private set; }
    public string DataDir { get; private set; }

    public static IAppInfoService Create()
    {
        var service = new AppInfoService
        {
            Version = (Assembly.GetEntryAssembly() ?? typeof(AppInfoService).Assembly).GetName().Version.ToString(),
            DataDir = DirectoryConfigurationProvider.GetDataDir()
        };
        AppInfoProvider.Set(service);
        return service;
    }
}

/// <summary>
/// The base address of the servers the app posts to; the BELRATOR_SERVER_URL setting points it
/// at another machine (for example this one, in tests).
/// </summary>
internal static class AppServer
{
    private const string DefaultBase = "https://app.example";

    public static string Url(string url)
    {
        var configured = Environment.GetEnvironmentVariable("BELRATOR_SERVER_URL");
        return string.IsNullOrEmpty(configured) || !url.StartsWith(DefaultBase)
            ? url
            : configured.TrimEnd('/') + url.Substring(DefaultBase.Length);
    }
}

/// <summary>
/// The background jobs the app runs.
/// </summary>
internal static class ScheduledJobs
{
    private const string StartupSyncJobId = nameof(StartupSyncJob);

    /// <summary>
    /// Removes what an earlier start left under the jobs' ids, so they can be scheduled again.
    /// </summary>
    public static async Task RegisterJobs(ISchedulerService scheduler)
    {
        await scheduler.DeleteJob(StartupSyncJobId);
    }

    /// <summary>
    /// The scheduler itself is started by InitializeCommonRequest; this runs the start-up job once.
    /// </summary>
    public static async Task StartJobs(ISchedulerService scheduler)
    {
        await scheduler.RunJob(typeof(StartupSyncJob), new UpdateCheckJobParameters { JobId = StartupSyncJobId });
    }
}

/// <summary>
/// Asks the Windows time service to synchronise the clock.
/// </summary>
internal static class TimeSyncNative
{
    [DllImport("w32time.dll", CharSet = CharSet.Unicode, EntryPoint = "W32TimeSyncNow")]
    private static extern uint W32TimeSyncNative(string computerName, bool wait, uint flags);

    public static void W32TimeSyncNow(string computerName, bool wait, uint flags)
    {
        var result = W32TimeSyncNative(computerName, wait, flags);
        if (result != 0) throw new System.ComponentModel.Win32Exception((int)result);
    }
}
