/*
 * Checks start-up helpers one rule at a time: BrowseVerb.Parse turning switches and file names
 * into a verb, PathHelper.NormalizePath cleaning a typed path, and AutoLockMonitor.ShouldLock
 * deciding from the encryption settings and the last activity time whether to lock.
 */
using System;
using System.IO;
using Ixvanix.App.Models;
using Ixvanix.Common.Helpers;
using Ixvanix.Models.Settings;
using Xunit;

public class AppStartTests
{
    [Fact]
    public void CommandLineBecomesABrowseVerb()
    {
        // Both switches set their flags, and of the two file names only the first becomes
        // LocalPath.
        var verb = BrowseVerb.Parse(new[] { "--test-mode", "--bad-shortcut-detected", "notes.belrator", "second.belrator" });

        Assert.True(verb.TestMode);
        Assert.True(verb.BadShortcutDetected);
        Assert.False(verb.SimulateFirstLaunch || verb.SquirrelInstall);
        Assert.Equal("notes.belrator", verb.LocalPath);
    }

    [Fact]
    public void SquirrelSwitchesAndTheirVersionAreNeverAPath()
    {
        // The version after an install or update switch is consumed with it, so LocalPath stays
        // null instead of becoming "1.2.3".
        Assert.True(BrowseVerb.Parse(new[] { "--squirrel-install", "1.2.3" }) is { SquirrelInstall: true, LocalPath: null });
        Assert.True(BrowseVerb.Parse(new[] { "--squirrel-updated", "1.2.3" }) is { SquirrelUpdated: true, LocalPath: null });
        Assert.True(BrowseVerb.Parse(new[] { "--squirrel-obsolete", "1.2.3" }).LocalPath == null);
        Assert.True(BrowseVerb.Parse(new[] { "--squirrel-uninstall" }).SquirrelUninstall);
        Assert.True(BrowseVerb.Parse(new[] { "--squirrel-firstrun" }).LocalPath == null);
    }

    [Fact]
    public void NormalizePathGivesTheFullPathOrNull()
    {
        Assert.Null(PathHelper.NormalizePath("  "));
        // Surrounding spaces and quotes are stripped before the relative name is made absolute;
        // blank input gives null.
        Assert.Equal(Path.GetFullPath("a.belrator"), PathHelper.NormalizePath(" \"a.belrator\" "));
    }

    [Fact]
    public void AutoLockAfterTheIdleMinutesOnlyWhileEncryptionAndAutoLockAreOn()
    {
        var settings = new SettingsEncryption { IsEnabled = true, AutoLockEnabled = true, AutoLockMinutes = 10 };
        var now = DateTime.UtcNow;

        // With a ten-minute setting, ten idle minutes already lock and nine do not; with auto-lock
        // off even an hour gives false.
        Assert.True(AutoLockMonitor.ShouldLock(settings, now.AddMinutes(-10), now));
        Assert.False(AutoLockMonitor.ShouldLock(settings, now.AddMinutes(-9), now));
        settings.AutoLockEnabled = false;
        Assert.False(AutoLockMonitor.ShouldLock(settings, now.AddMinutes(-60), now));
    }
}
