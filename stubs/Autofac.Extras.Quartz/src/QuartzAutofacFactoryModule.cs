// Replacement for Autofac.Extras.Quartz (not served on NuGet at a version for Autofac 4): registers
// the scheduler factory and the scheduler as singletons built from the given configuration, and a
// job factory that resolves each job from its own child lifetime scope.
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using Quartz;
using Quartz.Impl;
using Quartz.Spi;

namespace Autofac.Extras.Quartz
{
    public class QuartzAutofacFactoryModule : Module
    {
        public Func<IComponentContext, NameValueCollection> ConfigurationProvider { get; set; }

        protected override void Load(ContainerBuilder builder)
        {
            builder.Register(c => new AutofacJobFactory(c.Resolve<ILifetimeScope>())).As<IJobFactory>().SingleInstance();
            builder.Register<ISchedulerFactory>(c =>
            {
                var config = ConfigurationProvider?.Invoke(c);
                return config == null ? new StdSchedulerFactory() : new StdSchedulerFactory(config);
            }).SingleInstance();
            builder.Register(c =>
            {
                var scheduler = c.Resolve<ISchedulerFactory>().GetScheduler().GetAwaiter().GetResult();
                scheduler.JobFactory = c.Resolve<IJobFactory>();
                return scheduler;
            }).As<IScheduler>().SingleInstance();
        }
    }

    public class AutofacJobFactory : IJobFactory
    {
        private readonly ILifetimeScope _scope;
        private readonly ConcurrentDictionary<object, ILifetimeScope> _jobScopes = new ConcurrentDictionary<object, ILifetimeScope>();

        public AutofacJobFactory(ILifetimeScope scope)
        {
            _scope = scope;
        }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            var jobScope = _scope.BeginLifetimeScope();
            try
            {
                var job = (IJob)jobScope.Resolve(bundle.JobDetail.JobType);
                _jobScopes[job] = jobScope;
                return job;
            }
            catch (Exception ex)
            {
                jobScope.Dispose();
                throw new SchedulerConfigException($"Failed to instantiate Job '{bundle.JobDetail.Key}' of type '{bundle.JobDetail.JobType}'", ex);
            }
        }

        // Quartz hands the job back after it ran; its scope and the scope's disposables go with it.
        public void ReturnJob(IJob job)
        {
            if (job != null && _jobScopes.TryRemove(job, out var jobScope))
                jobScope.Dispose();
        }
    }
}
