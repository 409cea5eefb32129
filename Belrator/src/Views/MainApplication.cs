using System.Threading.Tasks;
using System.Windows;
using Ixvanix.App.Models;
using Ixvanix.Common.Localization;

namespace Views;

/// <summary>
/// The WPF application. Program.Main creates and runs it; the command line becomes a BrowseVerb.
/// </summary>
public sealed class MainApplication : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Loc.CaptureOsCulture();
        DispatcherUnhandledException += (_, args) =>
        {
            CrashReporter.ReportCrash(args.Exception, "Dispatcher");
            args.Handled = true;
        };
        System.AppDomain.CurrentDomain.UnhandledException += (_, args) => CrashReporter.ReportCrash((System.Exception)args.ExceptionObject, "AppDomain");
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            // A failed background task that nobody awaited is logged, not shown as a crash.
            ErrorLogger.LogFatal("Task", args.Exception);
            args.SetObserved();
        };
        AppLauncher.Launch(BrowseVerb.Parse(e.Args));
    }
}
