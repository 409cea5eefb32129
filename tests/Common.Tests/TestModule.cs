/*
 * Fixtures that the container picks up from this test assembly. TestHost builds the shared
 * container once by scanning the Modules folder, and TestRegistration supplies the logging, app
 * info and storage services that the common code resolves. The request, notification and job types
 * give the tests something to dispatch, and their handlers report back through static state:
 * Recorder.Calls for start-up and shutdown order, TestTriggerHandler.Received for notifications
 * and TestJob.Ran for scheduled jobs. The assembly attribute turns off parallel runs, because that
 * state and the container are shared by every test.
 */
using Autofac;
using Ixvanix.Common;
using Ixvanix.Common.Implementation;
using Ixvanix.Common.Jobs;
using Ixvanix.Common.Storage;
using Ixvanix.Models.Attributes;
using Ixvanix.Requests.Models;
using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Quartz;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Common.Tests
{
    /// <summary>
    /// Builds the process-wide container once, with this assembly loaded as a module.
    /// </summary>
    public static class TestHost
    {
        /// <summary>
        /// One data folder per test process, made unique by the GUID and handed to the registered
        /// TestAppInfo.
        /// </summary>
        public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "common-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Lazy runs ContainerService.Initialize only once, on first use, and by default does so
        /// thread-safely, however many test classes read Container.
        /// </summary>
        private static readonly Lazy<IContainer> LazyContainer = new Lazy<IContainer>(() =>
        {
            ContainerService.Initialize(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Modules"));
            return ContainerService.GetContainer();
        });

        public static IContainer Container => LazyContainer.Value;

        public static async Task<T> Within<T>(this Task<T> task, int ms = 10000)
        {
            // Races the task against a delay: if the delay finishes first the assertion fails with
            // "timed out"; otherwise the result or exception of the completed task is returned.
            // The default wait is 10000 ms.
            Assert.True(await Task.WhenAny(task, Task.Delay(ms)) == task, "timed out");
            return await task;
        }
    }

    public class TestAppInfo : IAppInfoService
    {
        public TestAppInfo(string dataDir) { DataDir = dataDir; }
        public string Version => "1.0.0";
        public string DataDir { get; }
    }

    public class TestRegistration : IServicesRegistration
    {
        public void Register(ContainerBuilder builder)
        {
            builder.RegisterInstance(NullLoggerFactory.Instance).As<ILoggerFactory>();
            // Registered as an open generic so that any ILogger<T> resolves, each one writing to
            // the null factory above.
            builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();
            builder.RegisterInstance(new TestAppInfo(TestHost.DataDir)).As<IAppInfoService>();
            // The real storage is registered only under the name "liteDbStorage", and
            // CachedStorageService, which is what IStorageService resolves to, receives that same
            // name as its storageKey parameter, so the two strings must stay equal.
            builder.RegisterType<StorageService>().Named<IStorageService>("liteDbStorage").SingleInstance();
            builder.RegisterType<CachedStorageService>().As<IStorageService>().SingleInstance()
                .WithParameter("storageKey", "liteDbStorage");
        }
    }

    public static class Recorder
    {
        /// <summary>
        /// Written by TestRequestHandlers while holding a lock on the list itself; anything that
        /// clears or reads it should take the same lock.
        /// </summary>
        public static readonly List<string> Calls = new List<string>();
    }

    public class PingRequest : IRequest<string> { public string Text { get; set; } }

    /// <summary>
    /// Lower values run first, as the order expected in ModulesLifetimeTests shows: 10 comes before
    /// 500.
    /// </summary>
    [OrderPriority(500)] public class LateInit : IInitializeServiceRequest { }
    [OrderPriority(10)] public class EarlyInit : IInitializeServiceRequest { }
    /// <summary>
    /// Carries no priority attribute and is expected after both prioritized requests.
    /// </summary>
    public class DefaultInit : IInitializeServiceRequest { }
    public class TestShutdown : IFinalizeServiceRequest { }

    public class TestRequestHandlers : IRequestHandler<PingRequest, string>, IRequestHandler<EarlyInit>,
        IRequestHandler<LateInit>, IRequestHandler<DefaultInit>, IRequestHandler<TestShutdown>
    {
        private readonly IScheduler _scheduler;

        /// <summary>
        /// IScheduler is injected only so that LateInit can report whether the scheduler has
        /// started.
        /// </summary>
        public TestRequestHandlers(IScheduler scheduler) { _scheduler = scheduler; }

        public Task<string> Handle(PingRequest request, CancellationToken cancellationToken) => Task.FromResult("pong " + request.Text);
        public Task<Unit> Handle(EarlyInit request, CancellationToken cancellationToken) => Record("early");
        // The common start-up (priority 40) has run by now, so the scheduler is started.
        public Task<Unit> Handle(LateInit request, CancellationToken cancellationToken) => Record("late, scheduler started " + _scheduler.IsStarted);
        public Task<Unit> Handle(DefaultInit request, CancellationToken cancellationToken) => Record("default");
        public Task<Unit> Handle(TestShutdown request, CancellationToken cancellationToken) => Record("shutdown");

        private static Task<Unit> Record(string call)
        {
            lock (Recorder.Calls) Recorder.Calls.Add(call);
            return Task.FromResult(Unit.Value);
        }
    }

    public class TestTrigger : INotification { public int Value { get; set; } }
    public class OtherTrigger : INotification { }

    public class TestTriggerHandler : INotificationHandler<TestTrigger>
    {
        /// <summary>
        /// Static and replaced by each test; TrySetResult lets a second delivery pass without
        /// throwing on a source that has already completed.
        /// </summary>
        public static TaskCompletionSource<int> Received = new TaskCompletionSource<int>();

        public Task Handle(TestTrigger notification, CancellationToken cancellationToken)
        {
            Received.TrySetResult(notification.Value);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Adds two custom fields so the scheduler test can show they reach Execute along with the base
    /// fields.
    /// </summary>
    public class TestJobParameters : BaseScheduledJobParameters
    {
        public string Message { get; set; }
        public int Count { get; set; }
    }

    public class TestJob : BaseScheduledJob<TestJobParameters>
    {
        /// <summary>
        /// Replaced by each test; TrySetResult ignores any later firing of the same job.
        /// </summary>
        public static TaskCompletionSource<TestJobParameters> Ran = new TaskCompletionSource<TestJobParameters>();

        public TestJob(ILogger<TestJob> logger) : base(logger) { }

        /// <summary>
        /// Receives the typed parameters the job was scheduled with and passes them out through
        /// Ran.
        /// </summary>
        protected override Task Execute(TestJobParameters parameters, IJobExecutionContext context)
        {
            Ran.TrySetResult(parameters);
            return Task.CompletedTask;
        }
    }
}
