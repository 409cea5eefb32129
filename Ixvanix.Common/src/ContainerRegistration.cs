/*
 * Registers this assembly's services with Autofac. ContainerService finds this class as the
 * assembly's IServicesRegistration and calls Register while it builds the container. Settings and
 * Publisher are shared single instances. The scheduler, trigger and lifetime services get a new
 * instance on each resolve, which is Autofac's default.
 */
using Ixvanix.Common.Implementation;
using Ixvanix.Common.Misc;
using Autofac;

namespace Ixvanix.Common
{
    public class ContainerRegistration : IServicesRegistration
    {
        public void Register(ContainerBuilder builder)
        {
            builder.RegisterType<SettingsService>()
                .As<ISettingService>()
                .SingleInstance();

            builder.RegisterType<SchedulerService>()
                .As<ISchedulerService>();

            builder.RegisterType<TriggerService>()
                .As<ITriggerService>();

            builder.RegisterType<ModulesLifetimeService>()
                .As<IModulesLifetimeService>();

            builder.RegisterType<Publisher>()
                .SingleInstance();
        }
    }
}
