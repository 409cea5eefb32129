using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

/// <summary>
/// Places the MCP launcher in a stable path MCP clients can point to.
/// </summary>
internal static class McpLauncher2
{
    /// <summary>
    /// Copies the launcher from the app folder into the Squirrel package root when its version differs from
    /// what's already there, so an MCP client pinned to a stable path keeps working across updates.
    /// Returns the placed path, or null when not running under Squirrel.
    /// </summary>
    public static string PlaceLauncher()
    {
        try
        {
            var packageRootPath = PackageRoot();
            if (packageRootPath == null) return null;

            // The source is the copy shipped in the current versioned app folder.
            var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "belrator-mcp.exe");
            if (!File.Exists(source)) return null;

            var destination = Path.Combine(packageRootPath, "belrator-mcp.exe");
            // Copies when the destination is missing or its file version differs in either
            // direction, so a rollback also replaces it.
            if (NeedsCopy(source, destination))
                File.Copy(source, destination, overwrite: true);

            // Reports the destination even when no copy was needed this run.
            return File.Exists(destination) ? destination : null;
        }
        catch (Exception ex)
        {
            ErrorLogger.LogFatal("MCP: could not place the launcher", ex);
            return null;
        }
    }

    /// <summary>
    /// The launcher's stable path in the package root, or null when it isn't there or not running under Squirrel.
    /// </summary>
    public static string FindLauncher()
    {
        try
        {
            var packageRootPath = PackageRoot();
            if (packageRootPath == null) return null;

            var placed = Path.Combine(packageRootPath, "belrator-mcp.exe");
            return File.Exists(placed) ? placed : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string PackageRoot()
    {
        // Falls back to the base directory when there is no entry assembly, for example under some
        // hosts.
        var entryPath = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location ?? AppDomain.CurrentDomain.BaseDirectory);
        if (string.IsNullOrEmpty(entryPath)) return null;

        entryPath = entryPath.TrimEnd(Path.DirectorySeparatorChar);
        // Expects a layout of <root>\app-<version>\, where the version part must parse as a
        // System.Version, e.g. "app-1.4.2".
        if (!IsAppFolderName(Path.GetFileName(entryPath))) return null;   // not a versioned Squirrel "app-x.y.z" folder (e.g. dev run)

        var package = Path.GetDirectoryName(entryPath);
        if (string.IsNullOrEmpty(package)) return null;

        // The parent counts as the package root only when Update.exe sits beside the app folders.
        return File.Exists(Path.Combine(package, "Update.exe")) ? package : null;
    }

    private static bool IsAppFolderName(string name)
    {
        if (string.IsNullOrEmpty(name) || !name.StartsWith("app-", StringComparison.OrdinalIgnoreCase)) return false;
        return Version.TryParse(name.Substring("app-".Length), out _);
    }

    private static bool NeedsCopy(string source, string destination)
    {
        if (!File.Exists(destination)) return true;

        try
        {
            var sourceVersion = FileVersionInfo.GetVersionInfo(source).FileVersion;
            var destinationVersion = FileVersionInfo.GetVersionInfo(destination).FileVersion;
            return !string.Equals(sourceVersion, destinationVersion, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // Unreadable version info is treated as a mismatch, so the file gets overwritten
            // instead of left stale.
            return true;
        }
    }
}
