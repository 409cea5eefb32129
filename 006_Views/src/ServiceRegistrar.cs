using Ixvanix.Common;
using Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Ixvanix.Common.Implementation;
using Ixvanix.Common.Storage;
using Ixvanix.App.Services;
using Ixvanix.Requests;

public sealed partial class ServiceRegistrar : IServicesRegistration {
    public void Register(ContainerBuilder e) {
        e.Register<ILoggerFactory>(CreateLoggerFactory).As<ILoggerFactory>().SingleInstance();
        e.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();
        e.RegisterInstance(CreateConfigurationBuilder().Build()).As<IConfiguration>();
        e.RegisterType<AppUpdater>().As<IUpdateService>().SingleInstance();
        e.RegisterType<CacheService>().As<ICacheService>().SingleInstance();
        e.RegisterType<CacheFileLoader>().As<ICacheLoader>().SingleInstance();
        // No lifetime given, so each resolution makes a new instance; the same holds for
        // IssueReporter.
        e.RegisterType<NotificationSender>().As<IItemProcessor>();
        e.RegisterInstance(AppInfoService.Create()).As<IAppInfoService>();
        // Registered by name only, so the plain IStorageService resolves to the cached wrapper
        // below.
        e.RegisterType<StorageService>().Named<IStorageService>("liteDbStorage").SingleInstance();
        e.RegisterType<CachedStorageService>().As<IStorageService>().SingleInstance()
            .WithParameter("storageKey", "liteDbStorage");
        e.RegisterType<SqliteStorageService>().As<IRelationalDbStorageService>().SingleInstance();
        e.RegisterType<IssueReporter>().As<IMessageSender>();
        e.RegisterModule<RequestsServiceModule>();
    }
}
