using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Autofac;
using Ixvanix.App.Services;
using Ixvanix.Common;
using Ixvanix.Common.Implementation;
using Ixvanix.Common.Models;
using Ixvanix.Common.Storage;
using Ixvanix.Models.Settings;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NeatView.Misc;
using Xunit;

// The update check reads BELRATOR_SERVER_URL and other tests here set it (and XDG_DATA_HOME) too.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartupTests
{
    private sealed class Log : ILoggerProvider
    {
        public readonly ConcurrentQueue<(string Category, LogLevel Level, string Message)> Entries = new();
        public ILogger CreateLogger(string category) => new Logger(Entries, category);
        public void Dispose() { }

        private sealed class Logger(ConcurrentQueue<(string, LogLevel, string)> entries, string category) : ILogger
        {
            public void Log<TState>(LogLevel level, EventId id, TState state, Exception e, Func<TState, Exception, string> format) =>
                entries.Enqueue((category, level, format(state, e) + (e == null ? "" : " | " + e)));
            public bool IsEnabled(LogLevel level) => true;
            public IDisposable BeginScope<TState>(TState state) => null;
        }
    }

    private static readonly FieldInfo ContainerField = typeof(ContainerService).GetField("_container", BindingFlags.NonPublic | BindingFlags.Static);

    private static IContainer BuildContainer(Log log, Action<ContainerBuilder> replace = null)
    {
        // What ContainerService.Initialize registers, without its GetExportedTypes scan (it throws on Mono for Belrator).
        var builder = new ContainerBuilder();
        new ContainerRegistration().Register(builder);
        new ServiceRegistrar().Register(builder);
        builder.RegisterInstance<ILoggerFactory>(new LoggerFactory(new[] { log }, new LoggerFilterOptions { MinLevel = LogLevel.Debug }));
        // ContainerExtensions.RegisterMediatorHandlers scans with Assembly.GetTypes, which throws on Mono for 004 and 006:
        // the start-up and shut-down handlers are registered as it would register them.
        builder.RegisterTypes(typeof(Ixvanix.Common.RequestHandlers.CommonRequestHandlers), typeof(DatabaseInitializationHandler),
            typeof(ImageCacheWarmupHandler), typeof(UpdateCheckRequestHandler), typeof(SaveCacheRequestHandler)).AsImplementedInterfaces();
        builder.RegisterType<StartupSyncJob>().AsSelf();
        foreach (var name in new[] { "RegisterScheduler", "RegisterMediator" })
            typeof(ContainerService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { builder });
        replace?.Invoke(builder);
        var container = builder.Build();
        // SchedulerService.Start builds its job listeners up from ContainerService's container, as in the app.
        ContainerField.SetValue(null, container);
        return container;
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact]
    public async Task StartupAndShutdownRequestsRunInTheirOrderThroughTheirHandlers()
    {
        var updates = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "updates-" + Guid.NewGuid().ToString("N"))).FullName;
        var previousUrl = Environment.GetEnvironmentVariable("BELRATOR_SERVER_URL");
        Environment.SetEnvironmentVariable("BELRATOR_SERVER_URL", new Uri(updates).AbsoluteUri);
        var log = new Log();
        var container = BuildContainer(log);
        try
        {
            container.Resolve<ISettingService>().GetSettings<SettingsCommon>().TimeZone = "Test/Zone";
            var lifetime = new ModulesLifetimeService(container.Resolve<IMediator>(), container.Resolve<ILogger<ModulesLifetimeService>>());

            await lifetime.InitializeServices(typeof(InitializeServiceRequest), typeof(ServiceInitializationRequest),
                typeof(InitializeSettingsRequest), typeof(InitializeCommonRequest));

            // LoggingBehavior logs each request as the mediator takes it: lowest OrderPriority first, the database (50) before the cache (51).
            Assert.Equal(new[] { "InitializeCommonRequest", "InitializeSettingsRequest", "ServiceInitializationRequest", "InitializeServiceRequest" },
                log.Entries.Where(e => e.Message.StartsWith("Handling ")).Select(e => e.Message.Substring(9)));
            // The database handler set the ids on "main": a window location is stored under its name.
            var windows = container.Resolve<IStorageService>().GetDatabase("main").GetCollection<ChildWindowLocationInfo>();
            windows.Insert(new ChildWindowLocationInfo { Name = "notes-window", Width = 300 });
            Assert.Equal(300, windows.FindById("notes-window").Width);
            // System.Data.SQLite's native interop is Windows-only: on Mono Connect throws, which ModulesLifetimeService logs.
            // The ids are configured before Connect, so they stand either way.
            if (Type.GetType("Mono.Runtime") != null)
                Assert.Contains(log.Entries, e => e.Category == typeof(ModulesLifetimeService).FullName && e.Message.StartsWith("App initialization InitializeSettingsRequest"));
            // The start-up job ran through the scheduler and set the chosen time zone (its w32time sync is Windows-only and logs on Mono).
            await Until(() => DateTimeZone.TimeZoneId == "Test/Zone");
            // The update check starts 5 s later, against the empty local folder: it fails and is logged. (A served release
            // can't be found here: AppUpdater and the Squirrel stand-in take the running version from the entry assembly,
            // which is null in the test host's AppDomain.)
            await Until(() => log.Entries.Any(e => e.Category == typeof(AppUpdater).FullName && e.Message.StartsWith("Update module. Check updates")));
            // ImageCacheWarmupHandler's background HttpServerStartup.InitializeAsync cannot run on Mono: AutomationTools.RegisterResolver
            // touches NeatView's WPF automation types, so it faults (unobserved) before the server starts.
            Assert.Equal(container.Resolve<IConfiguration>()["ImageTempDir"], CachedImage.ImageCacheFolder);

            // Shut-down: FinalizeServices sends the IFinalizeServiceRequest types ContainerService listed (FinalizeRequest is Belrator's).
            var dataDir = container.Resolve<IConfiguration>()["DataDir"];
            Assert.Empty(Directory.GetFiles(dataDir, "cache.*.dat"));
            var finalizationTypes = (List<Type>)typeof(ContainerService).GetField("FinalizationRequestTypes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            finalizationTypes.Add(typeof(FinalizeRequest));
            try { await lifetime.FinalizeServices(); }
            finally { finalizationTypes.Remove(typeof(FinalizeRequest)); }
            // CacheFileLoader keeps the entries under its prefixes; it names none, so the saved list is empty.
            var cacheFile = Assert.Single(Directory.GetFiles(dataDir, "cache.*.dat"));
            Assert.Equal("[]", File.ReadAllText(cacheFile));

            // The next start reads the saved cache back while handling ServiceInitializationRequest, without error.
            var next = BuildContainer(log);
            await new ModulesLifetimeService(next.Resolve<IMediator>(), next.Resolve<ILogger<ModulesLifetimeService>>()).InitializeServices(typeof(ServiceInitializationRequest));
            // Nothing else logged an error, at start-up, shut-down or the next start.
            Assert.DoesNotContain(log.Entries, e => e.Level == LogLevel.Error && e.Category != typeof(AppUpdater).FullName
                && !e.Message.Contains("InitializeSettingsRequest") && e.Category != typeof(StartupSyncJob).FullName);
        }
        finally
        {
            Environment.SetEnvironmentVariable("BELRATOR_SERVER_URL", previousUrl);
            await container.Resolve<ISchedulerService>().Stop();
            ContainerField.SetValue(null, null);
            Directory.Delete(updates, true);
        }
    }

    private sealed class Updates : IUpdateService
    {
        public readonly TaskCompletionSource<bool> Checked = new(), Applied = new();
        public bool IsUpdateInProgress => false;
        public bool IsNewVersionApplied => false;
        public int Progress => 0;
        public string NewUpdateVersion { get; set; }
        public Task CheckForUpdates() { Checked.TrySetResult(true); return Task.CompletedTask; }
        public Task Update() { Applied.TrySetResult(true); return Task.CompletedTask; }
    }

    [Fact]
    public async Task UpdateCheckAppliesANewerVersionOnlyWhenUpdatesInstallAutomatically()
    {
        foreach (var (auto, found, applied) in new[] { (false, "999.0.0", false), (true, null, false), (true, "999.0.0", true) })
        {
            var updates = new Updates { NewUpdateVersion = found };
            var container = BuildContainer(new Log(), b => b.RegisterInstance<IUpdateService>(updates));
            try
            {
                container.Resolve<ISettingService>().GetSettings<SettingsCommon>().AutoUpdates = auto;

                await container.Resolve<IMediator>().Send(new InitializeServiceRequest());

                await Until(() => updates.Checked.Task.IsCompleted);
                Assert.Equal(applied, await Task.WhenAny(updates.Applied.Task, Task.Delay(1000)) == updates.Applied.Task);
            }
            finally
            {
                await container.Resolve<Quartz.IScheduler>().Shutdown();
                ContainerField.SetValue(null, null);
            }
        }
    }
}
