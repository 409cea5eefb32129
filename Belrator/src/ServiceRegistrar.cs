/*
 * Registers the application's services with the Autofac container, mostly as single instances, and
 * adds the request module's registrations.
 */
using Ixvanix.Common;
using Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Ixvanix.Common.Implementation;
using Ixvanix.Common.Storage;
using Ixvanix.App.Services;
using Ixvanix.Requests;

public sealed partial class ServiceRegistrar : IServicesRegistration {
    public void Register(ContainerBuilder builder) {
        builder.Register<ILoggerFactory>(CreateLoggerFactory).As<ILoggerFactory>().SingleInstance();
        // With an open generic registration, each closed ILogger<T> is built once and shared.
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();
        builder.RegisterInstance(CreateConfigurationBuilder().Build()).As<IConfiguration>();
        builder.RegisterType<AppUpdater>().As<IUpdateService>().SingleInstance();
        builder.RegisterType<CacheService>().As<ICacheService>().SingleInstance();
        builder.RegisterType<CacheFileLoader>().As<ICacheLoader>().SingleInstance();
        // Without SingleInstance, Autofac creates a new instance for each dependency that resolves
        // it.
        builder.RegisterType<NotificationSender>().As<IItemProcessor>();
        builder.RegisterInstance(AppInfoService.Create()).As<IAppInfoService>();
        builder.RegisterType<StorageService>().Named<IStorageService>("liteDbStorage").SingleInstance();
        // The storageKey value matches the name given to StorageService above, and that named
        // registration is not returned when IStorageService is resolved without a name.
        builder.RegisterType<CachedStorageService>().As<IStorageService>().SingleInstance()
            .WithParameter("storageKey", "liteDbStorage");
        builder.RegisterType<SqliteStorageService>().As<IRelationalDbStorageService>().SingleInstance();
        builder.RegisterType<IssueReporter>().As<IMessageSender>();
        builder.RegisterModule<RequestsServiceModule>();
    }
}
