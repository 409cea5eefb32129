using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Ixvanix.Common;
using Ixvanix.Models.Settings;
using Ixvanix.Requests.Requests;
using Microsoft.Extensions.Logging;

/// <summary>
/// Locks the vault once the user has not touched keyboard or mouse for the auto-lock time of
/// SettingsEncryption. Checks the idle time every few seconds; once the lock action has locked
/// the vault, the vault check stops further calls until it is unlocked again.
/// </summary>
public sealed class AutoLockMonitor
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(15);

    private readonly ISettingService _settingService;
    private readonly INoteEncryptionRequestsService _encryptionService;
    private readonly Func<Task> _lockAsync;
    private readonly ILogger _logger;
    private Timer _timer;

    public AutoLockMonitor(ISettingService settingService, INoteEncryptionRequestsService encryptionService, Func<Task> lockAsync, ILogger logger)
    {
        _settingService = settingService;
        _encryptionService = encryptionService;
        _lockAsync = lockAsync;
        _logger = logger;
    }

    /// <summary>
    /// Call on the UI thread: the checks, and so the lock with its unlock dialog, run there.
    /// </summary>
    public void Start()
    {
        var uiContext = SynchronizationContext.Current;
        _timer = new Timer(_ => uiContext.Post(__ => _ = CheckAsync(), null), null, CheckInterval, CheckInterval);
    }

    /// <summary>
    /// The time of the last keyboard or mouse input of this session; null when Windows cannot
    /// tell.
    /// </summary>
    public DateTime? GetLastInputUtc()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
        if (!GetLastInputInfo(ref info))
        {
            return null;
        }

        // Both tick counts wrap together, so the unsigned difference is the idle time.
        var idleMs = unchecked((uint)Environment.TickCount - info.dwTime);
        return DateTime.UtcNow - TimeSpan.FromMilliseconds(idleMs);
    }

    /// <summary>
    /// The idle rule: encryption and auto-lock on, and no input for the auto-lock minutes.
    /// </summary>
    internal static bool ShouldLock(SettingsEncryption settings, DateTime lastInputUtc, DateTime nowUtc)
    {
        return settings.IsEnabled && settings.AutoLockEnabled
               && nowUtc - lastInputUtc >= TimeSpan.FromMinutes(settings.AutoLockMinutes);
    }

    private async Task CheckAsync()
    {
        try
        {
            var lastInputUtc = GetLastInputUtc();
            if (lastInputUtc == null || !ShouldLock(_settingService.GetSettings<SettingsEncryption>(), lastInputUtc.Value, DateTime.UtcNow))
            {
                return;
            }

            // A vault that is already locked needs no second lock.
            if (!await _encryptionService.IsVaultUnlocked())
            {
                return;
            }

            await _lockAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Auto-lock check");
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
}
