/*
 * Stores the verb, launches only browse verbs, and shuts the app down on cancellation or, after a
 * crash report, on any other exception.
 */
using System;
using System.Windows;
using Ixvanix.App.Models;
using Ixvanix.Common.Models;

public static class AppLauncher {
    public static LaunchVerb CurrentVerb;

    public static void Launch(LaunchVerb verb) {
        CurrentVerb = verb;
        // Non-browse verbs get no launcher, so nothing runs.
        var launcher = verb is BrowseVerb ? new AppLauncher2() : null;
        try {
            launcher?.Launch(verb);
        } catch (OperationCanceledException) {
            Application.Current?.Shutdown();
        } catch (Exception ex) {
            CrashReporter.ReportCrash(ex, "FATAL");
            Application.Current?.Shutdown();
        }
    }
}
