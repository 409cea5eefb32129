using System;
using System.IO;

// ─── Mcp.Bridge adapter ── wires Mcp.Bridge to Belrator's host ──

internal static class McpBridge {
    public static readonly Mcp.Bridge.IMcpHost McpHost = new McpHostAdapter();

    private static Ixvanix.Models.Settings.SettingsMcp? GetMcpSettings() {
        try {
            // Resolves from the container on every read, so settings changes take effect on the
            // next check; any failure, such as a container not yet built, yields null and so turns
            // every switch off.
            return Autofac.ResolutionExtensions.Resolve<Ixvanix.Common.ISettingService>(
                (Autofac.IComponentContext)Ixvanix.Common.Implementation.ContainerService.GetContainer()
            ).GetSettings<Ixvanix.Models.Settings.SettingsMcp>();
        } catch {
            return null;
        }
    }

    /// <summary>Whether the MCP server is enabled. Always true in test mode or
    /// when bridge automation is requested through the environment.</summary>
    public static bool Enabled {
        get {
            if (Ixvanix.Common.Misc.Global.IsTestMode) return true;
            // Only the exact string "1" turns this on; "true" or "yes" do not.
            if (Environment.GetEnvironmentVariable("BELRATOR_BRIDGE_AUTOMATION") == "1") return true;
            return GetMcpSettings()?.Enabled ?? false;
        }
    }

    /// <summary>Whether the MCP server allows write operations.</summary>
    public static bool WriteEnabled => GetMcpSettings()?.WriteEnabled ?? false;

    /// <summary>Whether the MCP server exposes automation tools. Always true in test mode.</summary>
    public static bool AutomationEnabled {
        get {
            if (Ixvanix.Common.Misc.Global.IsTestMode) return true;
            if (Environment.GetEnvironmentVariable("BELRATOR_BRIDGE_AUTOMATION") == "1") return true;
            return GetMcpSettings()?.AutomationEnabled ?? false;
        }
    }

    /// <summary>Whether the MCP server allows remote unlock, enabled through the
    /// environment, the settings or a marker file in the data directory.</summary>
    public static bool AllowUnlock {
        get {
            // Checked in order: environment, settings, then a marker file; the first that allows
            // unlock wins.
            if (Environment.GetEnvironmentVariable("BELRATOR_MCP_ALLOW_UNLOCK") == "1")
                return true;
            if (GetMcpSettings()?.AllowUnlock ?? false)
                return true;
            // A failure building the path or probing the file means unlock stays refused.
            try {
                var marker = Path.Combine(GetDataDir(), "mcp-allow-unlock");
                return File.Exists(marker);
            } catch {
                return false;
            }
        }
    }

    /// <summary>Running app's data directory.</summary>
    public static string GetDataDir() {
        try {
            return Autofac.ResolutionExtensions.Resolve<Ixvanix.Common.IAppInfoService>(
                (Autofac.IComponentContext)Ixvanix.Common.Implementation.ContainerService.GetContainer()
            ).DataDir;
        } catch {
            // Used when the app-info service cannot be resolved, for example before the container
            // is built.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BelratorData");
        }
    }

    /// <summary>Running app version string.</summary>
    public static string GetAppVersion() {
        try {
            return Autofac.ResolutionExtensions.Resolve<Ixvanix.Common.IAppInfoService>(
                (Autofac.IComponentContext)Ixvanix.Common.Implementation.ContainerService.GetContainer()
            ).Version;
        } catch {
            return "unknown";
        }
    }

    /// <summary>Invoke an async function on the correct thread. If a WPF
    /// dispatcher is available the call is marshalled there, otherwise the
    /// function runs inline.</summary>
    public static async System.Threading.Tasks.Task<T> RunOnDispatcherAsync<T>(
        Func<System.Threading.Tasks.Task<T>> func) {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
            return await func();

        // InvokeAsync starts func on the dispatcher thread and returns the Task it produced;
        // awaiting that inner task waits for the real result.
        var task = await dispatcher.InvokeAsync(func);
        return await task;
    }

    private sealed class McpHostAdapter : Mcp.Bridge.IMcpHost {
        public string? DataDir => McpBridge.GetDataDir();
        public string? AppVersion => McpBridge.GetAppVersion();
        public string? ServerName => "belrator";
        public bool Enabled => McpBridge.Enabled;
        public bool WriteEnabled => McpBridge.WriteEnabled;
        public bool AutomationEnabled => McpBridge.AutomationEnabled;
        public void Log(string message, Exception? ex = null) {
            // Every host log message, informational or not, goes through the fatal logger; with no
            // exception a new one is made from the message.
            ErrorLogger.LogFatal(message, ex ?? new Exception(message));
        }
    }
}
