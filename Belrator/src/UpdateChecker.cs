/*
 * Detects when the app runs from an older versioned install folder than the newest one present.
 * The version is read from an "app-X.Y.Z" part of the path, and sibling app-* folders under
 * LocalApplicationData are scanned for the highest. An outdated run either starts the root
 * executable with the same arguments and throws OperationCanceledException for the caller to exit,
 * or, without that executable, shows a warning. Any other failure is logged and startup continues.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;

public static class UpdateChecker
{
    public static void CheckForUpdates()
    {
        var currentExePath = Assembly.GetExecutingAssembly().Location;

        // Only versioned install paths are checked; a run from any other location returns at once.
        if (!currentExePath.Contains("\\app-"))
            return;

        try
        {
            var currentVersion = ExtractVersionFromPath(currentExePath);
            if (currentVersion == null)
                return;

            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The folder name comes from the entry assembly file name, so Belrator.exe gives
            // Belrator, with Belrator also used when there is no entry assembly.
            var appFolder = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()?.Location ?? "Belrator");
            var installPath = Path.Combine(appDataPath, appFolder);

            if (!Directory.Exists(installPath))
                return;

            // Find the latest installed version
            var appDirs = Directory.GetDirectories(installPath, "app-*");
            Version latestVersion = null;

            foreach (var dir in appDirs)
            {
                var version = ExtractVersionFromPath(dir);
                if (version != null)
                {
                    // Version compares numerically, so 1.10.0 beats 1.9.3 where a text comparison
                    // would not; folders yielding no version are skipped.
                    if (latestVersion == null || version > latestVersion)
                    {
                        latestVersion = version;
                    }
                }
            }

            // If we're running old version, relaunch from the app folder
            if (latestVersion != null && currentVersion < latestVersion)
            {
                var exePath = Path.Combine(installPath, appFolder + ".exe");
                if (File.Exists(exePath))
                {
                    // Relaunch from the correct app folder location
                    var args = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(arg => arg.Contains(" ") ? "\"" + arg + "\"" : arg));
                    // Add flag to indicate bad shortcut was detected
                    if (!string.IsNullOrEmpty(args))
                        args += " --bad-shortcut-detected";
                    else
                        args = "--bad-shortcut-detected";
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exePath,
                        Arguments = args,
                        UseShellExecute = true
                    });
                    // Signals the caller to exit this old instance; the matching catch below
                    // rethrows it past the generic handler.
                    throw new OperationCanceledException("Relaunching from latest version");
                }
                else
                {
                    // Executable not found, just show error
                    ShowOutdatedVersionError(currentVersion, latestVersion);
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw; // Rethrow to exit the app
        }
        catch (Exception ex)
        {
            // If version check fails, don't block the app
            ErrorLogger.LogFatal("Version check failed", ex);
        }
    }

    private static Version ExtractVersionFromPath(string path)
    {
        try
        {
            var match = Regex.Match(path, @"app-(\d+)\.(\d+)\.(\d+)");
            if (match.Success)
            {
                return new Version(int.Parse(match.Groups[1].Value),
                                 int.Parse(match.Groups[2].Value),
                                 int.Parse(match.Groups[3].Value));
            }
        }
        catch { }
        return null;
    }

    private static void ShowOutdatedVersionError(Version currentVersion, Version latestVersion)
    {
        var message = $"You're running version {currentVersion} from an outdated shortcut.\n" +
                     $"Latest installed version is {latestVersion}\n\n" +
                     $"This usually happens with pinned taskbar shortcuts.\n\n" +
                     $"To fix:\n" +
                     $"1. Unpin BELRATOR from your taskbar\n" +
                     $"2. Close this window\n" +
                     $"3. Launch BELRATOR from Start Menu\n" +
                     $"4. Pin the new instance to taskbar";

        MessageBox.Show(message, "Outdated Version Detected", 
                      MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
