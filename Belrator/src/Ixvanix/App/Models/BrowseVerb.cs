using System;
using Ixvanix.Common.Models;

namespace Ixvanix.App.Models;

/// <summary>
/// The command line of Belrator.exe: Squirrel's install hooks, the test switches, and a
/// .belrator file to open.
/// </summary>
public sealed class BrowseVerb : LaunchVerb
{
    public bool SquirrelInstall { get; set; }
    public bool SquirrelUpdated { get; set; }
    public bool SquirrelUninstall { get; set; }
    public bool TestMode { get; set; }
    public bool SimulateFirstLaunch { get; set; }
    public bool BadShortcutDetected { get; set; }
    public string LocalPath { get; set; }

    public static BrowseVerb Parse(string[] args)
    {
        var verb = new BrowseVerb();
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            switch (arg.ToLowerInvariant())
            {
                case "--squirrel-install": verb.SquirrelInstall = true; i++; break;
                case "--squirrel-updated": verb.SquirrelUpdated = true; i++; break;
                case "--squirrel-uninstall": verb.SquirrelUninstall = true; i++; break;
                case "--test-mode": verb.TestMode = true; break;
                case "--simulate-first-launch": verb.SimulateFirstLaunch = true; break;
                case "--bad-shortcut-detected": verb.BadShortcutDetected = true; break;
                case "--squirrel-obsolete": i++; break;
                default:
                    // Other switches are never a path, nor is the version after Squirrel's.
                    if (!arg.StartsWith("-", StringComparison.Ordinal) && verb.LocalPath == null)
                        verb.LocalPath = arg;
                    break;
            }
        }
        return verb;
    }
}
