/*
 * Launch first handles the Squirrel installer hooks (install, updated, uninstall), each of which
 * does its one job, shuts the application down and returns without opening a window. Otherwise it
 * runs a normal startup: update check, global flags, a single-instance claim that hands the
 * request to an existing process, dispatcher setup, InitApp, file associations and finally the
 * main window. InitApp must run before LoadMainWindow because it loads shared resources, starts
 * the service container, reads settings from it and installs localization. Startup failures in
 * InitApp are logged and rethrown to the caller of Launch.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Ixvanix.App.Models;
using Ixvanix.App.ViewModels;
using Ixvanix.Common;
using Ixvanix.Common.Helpers;
using Ixvanix.Common.Implementation;
using Ixvanix.Common.Localization;
using Ixvanix.Common.Misc;
using Ixvanix.Common.Models;
using Ixvanix.Models.Settings;
using Autofac;
using GalaSoft.MvvmLight.Threading;
using NeatView.Misc;
using NeatView.Views;
using Squirrel;

public sealed class AppLauncher2
{
    public void Launch(LaunchVerb launchVerb)
    {
        // The direct cast throws InvalidCastException for any verb that is not a BrowseVerb.
        var browseVerb = (BrowseVerb)launchVerb;

        // The Squirrel flags are tested in this order and the first set one wins.
        if (browseVerb.SquirrelInstall)
        {
            DoInstall();
            return;
        }
        else if (browseVerb.SquirrelUpdated)
        {
            DoUpdate();
            return;
        }
        else if (browseVerb.SquirrelUninstall)
        {
            DoUninstall();
            return;
        }

        // The update check starts before the single-instance claim, so it also runs in a process
        // that is about to cancel itself.
        UpdateChecker.CheckForUpdates();

        Global.LaunchVerb = launchVerb;
        Global.IsTestMode = browseVerb.TestMode;
        Global.SimulateFirstLaunch = browseVerb.SimulateFirstLaunch;

        // With SimulateFirstLaunch set, the claim is skipped and launch always continues.
        // Otherwise the instance name depends on test mode, and SendWndMessages is passed as the
        // callback that forwards this launch's request.
        var isProcessAlreadyRunning = browseVerb.SimulateFirstLaunch == false && SingleInstanceGuard.TryClaimInstance(GetProcessName(browseVerb), () => SendWndMessages(browseVerb));
        if (isProcessAlreadyRunning)
        {
            // A true claim result ends the launch with OperationCanceledException, so callers of
            // Launch must expect that exception on a normal second start.
            throw new OperationCanceledException();
        }

        DispatcherHelper.Initialize();

        InitApp();
        // File associations are registered only in a normal run, never in test mode or a simulated
        // first launch.
        if (browseVerb.TestMode == false && browseVerb.SimulateFirstLaunch == false)
        {
            PathHelper.RegisterFileAssociations();
        }
        LoadMainWindow(browseVerb);
    }

    /// <summary>
    /// Returns false in test mode without sending anything. If LocalPath converts to a non-null
    /// relative path, it sends an open-file message carrying that path; otherwise it sends the
    /// plain open message.
    /// </summary>
    private static bool SendWndMessages(BrowseVerb browseVerb)
    {
        if (browseVerb.TestMode)
            return false;

        var filePath = PathHelper.MakeRelative(browseVerb.LocalPath);

        if (filePath != null)
        {
            return WindowProcUtil.SendWndMessageToAllProcesses("WND_BELRATOR_OPEN_FILE", "Belrator", filePath);
        }

        return WindowProcUtil.SendWndMessageToAllProcesses("WND_IXVANIX_OPEN", "Belrator");

    }

    /// <summary>
    /// Test mode uses a separate instance name so a test-data run neither blocks nor is blocked by
    /// a normal run.
    /// </summary>
    private static string GetProcessName(BrowseVerb browseVerb)
    {
        if (browseVerb.TestMode == false)
        {
            return "Local\\Belrator.Window";
        }

        return "Local\\Belrator.Window.TestData";
    }

    /// <summary>
    /// Each step has its own empty catch, so a failed shortcut does not prevent the file
    /// associations from being registered. ShutdownApp in the finally always runs.
    /// </summary>
    private static void DoInstall()
    {
        try
        {
            using var mgr = new UpdateManager(string.Empty);
            mgr.CreateShortcutForThisExe();
        }
        catch (Exception)
        {
        }

        try
        {
            PathHelper.RegisterFileAssociations();
        }
        catch (Exception)
        {
        }
        finally
        {
            ShutdownApp();
        }
    }

    private static void DoUpdate()
    {
        try
        {
            PathHelper.RegisterFileAssociations();
        }
        catch (Exception)
        {
        }
        finally
        {
            ShutdownApp();
        }
    }

    /// <summary>
    /// Unlike install and update, this method has no catch. If removing associations throws,
    /// shortcut removal is skipped and the exception propagates after shutdown is requested.
    /// </summary>
    private static void DoUninstall()
    {
        try
        {
            PathHelper.RemoveFileAssociations();

            using var mgr = new UpdateManager(string.Empty);
            mgr.RemoveShortcutForThisExe();
        }
        finally
        {
            ShutdownApp();
        }
    }

    private static void InitApp()
    {
        try
        {
            var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            // Resources are loaded only from assemblies already present in the AppDomain; a
            // missing assembly is skipped silently.
            var neatViewAssembly = loadedAssemblies.FirstOrDefault(a => (a.GetName().Name == "NeatView"));
            if (neatViewAssembly != null)
            {
                NeatView.Misc.ResourceLoader.LoadAssemblyResources(neatViewAssembly);
            }

            var appAssembly = loadedAssemblies.FirstOrDefault(a => (a.GetName().Name == "Ixvanix.Common"));
            if (appAssembly != null)
            {
                NeatView.Misc.ResourceLoader.LoadAssemblyResources(appAssembly);
            }

            // The container is given the Modules\Services folder under the application base
            // directory, and the next line resolves ISettingService from it.
            ContainerService.Initialize(new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Modules", "Services") });

            var settingService = ContainerService.GetContainer().Resolve<ISettingService>();

            var settings = settingService.GetSettings<SettingsCommon>();
            var localizationService = new LocalizationService();
            localizationService.SetLanguage(settings.Language);
            Loc.Set(localizationService);
            // Both localization entry points share one LocalizationService, so a language change
            // is visible to both.
            NeatLoc.Set(new LocalizationProvider(localizationService));

            // An empty or null skin setting leaves the current skin unchanged.
            if (string.IsNullOrEmpty(settings.Skin) == false)
                AppSkin.Current.ChangeSkin( settings.Skin);
        }
        catch (Exception ex)
        {
            ErrorLogger.LogFatal($"FATAL Initialization", ex);
            throw;
        }
    }

    /// <summary>
    /// MainWindow is assigned before the view model is created, and the window is initialized with
    /// the built-up view model before it is shown and activated.
    /// </summary>
    private static void LoadMainWindow(BrowseVerb browseVerb)
    {
        Global.IsMainMode = true;
        Global.LaunchVerb = browseVerb;

        var window = new TabbedWindow
        {
            UseLayoutRounding = true,
            SnapsToDevicePixels = true,
        };

        Application.Current.MainWindow = window;
        var viewModel = new MainWindowViewModel(browseVerb, window);
        var viewModelWithDependencies = viewModel.BuildUp();
        window.Init(viewModelWithDependencies);
        window.Show();
        window.Activate();
    }

    protected static void ShutdownApp()
    {
        Application.Current.Shutdown();
    }
}
