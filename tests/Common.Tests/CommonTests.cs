/*
 * Integration tests for the shared services, most of them resolved from the one container TestHost
 * builds. They cover request dispatch through the mediator, ordered start-up and shutdown
 * requests, settings persistence, trigger delivery and unsubscription, job scheduling and
 * localization. Tests on the shared container rely on static fields declared in TestModule.cs
 * (Recorder.Calls, TestTriggerHandler.Received, TestJob.Ran), so each test clears or replaces the
 * one it checks before acting and removes its own subscriptions and jobs afterwards. SettingsTests
 * and LocalizationTests build their own services, over a private folder or as a fresh instance.
 */
using Autofac;
using Ixvanix.Common;
using Ixvanix.Common.Implementation;
using Ixvanix.Common.Localization;
using Ixvanix.Common.Models;
using Ixvanix.Models.Settings;
using MediatR;
using Microsoft.Extensions.Logging.Abstractions;
using Quartz;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Common.Tests
{
    public class ContainerTests
    {
        [Fact]
        public async Task Initialize_RegistersModuleHandlers_SendReachesHandler()
        {
            // Resolving IMediator and reaching a handler works only because
            // ContainerService.Initialize scanned this assembly as a module and registered
            // TestRequestHandlers for PingRequest, which prefixes "pong " to the text.
            var mediator = TestHost.Container.Resolve<IMediator>();

            Assert.Equal("pong hi", await mediator.Send(new PingRequest { Text = "hi" }));
        }
    }

    public class ModulesLifetimeTests
    {
        [Fact]
        public async Task InitializeServices_SendsRequestsInPriorityOrder_FinalizeSendsShutdown()
        {
            var lifetime = TestHost.Container.Resolve<IModulesLifetimeService>();
            // Recorder.Calls is static and shared, so it is emptied under the same lock the
            // handlers use before the run whose order is checked.
            lock (Recorder.Calls) Recorder.Calls.Clear();

            await lifetime.InitializeServices();
            await lifetime.FinalizeServices();

            Assert.Contains(typeof(InitializeCommonRequest), ContainerService.GetInitializationTypes());
            // Expected order: EarlyInit (priority 10), LateInit (priority 500), then DefaultInit,
            // which has no OrderPriority and comes after both, then the finalize request; "True"
            // shows the scheduler had already started by the time LateInit ran.
            Assert.Equal(new[] { "early", "late, scheduler started True", "default", "shutdown" }, Recorder.Calls);
        }
    }

    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own temporary folder
        /// and stored settings cannot leak between tests.
        /// </summary>
        private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "common-settings-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Builds a service straight over StorageService rather than taking the container's, so a
        /// second NewService() sees only what the first one wrote to storage.
        /// </summary>
        private SettingsService NewService() =>
            new SettingsService(new StorageService(new TestAppInfo(_dataDir)), NullLogger<SettingsService>.Instance);

        [Fact]
        public void GetSettings_SavesChangeMadeThroughTheObject()
        {
            var service = NewService();
            var settings = service.GetSettings<SettingsCommon>();
            Assert.Equal("en-US", settings.Language);
            // Repeated calls hand back the same object, which is what lets a plain property
            // assignment on it be saved.
            Assert.Same(settings, service.GetSettings<SettingsCommon>());

            settings.Language = "de";

            // A new service over the same folder reads "de", so the assignment alone persisted the
            // change without any explicit save call.
            Assert.Equal("de", NewService().GetSettings<SettingsCommon>().Language);
        }

        [Fact]
        public void ResetSettings_DropsStoredSettings()
        {
            var service = NewService();
            service.GetSettings<SettingsCommon>().Language = "fr";

            // The reset has to clear the stored values and also drop the object held in memory;
            // the checks below cover each half.
            service.ResetSettings();

            Assert.Equal("en-US", NewService().GetSettings<SettingsCommon>().Language);
            // The same service hands out fresh defaults after the reset, and stores their changes.
            var fresh = service.GetSettings<SettingsCommon>();
            Assert.Equal("en-US", fresh.Language);
            fresh.Language = "de";
            Assert.Equal("de", NewService().GetSettings<SettingsCommon>().Language);
        }

        public void Dispose()
        {
            // Errors are swallowed, for example when nothing was written and the folder was never
            // created.
            try { Directory.Delete(_dataDir, true); } catch { }
        }
    }

    public class TriggerTests
    {
        /// <summary>
        /// ITriggerService comes from the shared container, so each test must remove its
        /// subscriptions at the end or they would keep firing in later tests.
        /// </summary>
        private readonly ITriggerService _triggers = TestHost.Container.Resolve<ITriggerService>();

        [Fact]
        public async Task Push_ReachesNotificationHandlerAndSubscriber()
        {
            // A fresh completion source, so a value left by an earlier push cannot satisfy this
            // test.
            TestTriggerHandler.Received = new TaskCompletionSource<int>();
            var first = new object();
            var second = new object();
            var failing = new object();
            // Captured so each subscriber can report whether it ran on the thread that pushed.
            var thread = Thread.CurrentThread.ManagedThreadId;
            var calls = new List<string>();
            await _triggers.Subscribe<TestTrigger>(first, t => calls.Add($"first {t.Value} {Thread.CurrentThread.ManagedThreadId == thread}"));
            await _triggers.Subscribe<TestTrigger>(second, t => calls.Add($"second {t.Value} {Thread.CurrentThread.ManagedThreadId == thread}"));
            // A subscriber's exception stays in the hub's task, which Push does not await.
            await _triggers.Subscribe<TestTrigger>(failing, t => throw new InvalidOperationException());

            // The task is kept but not awaited yet, so the calls list is checked at the moment
            // Push hands back control.
            var push = _triggers.Push(new TestTrigger { Value = 7 });

            // Hub subscribers run on the publishing thread, in subscription order, before Push returns.
            Assert.Equal(new[] { "first 7 True", "second 7 True" }, calls);
            await push;
            // The container's notification handler is reached too; Within fails the test after ten
            // seconds instead of letting it hang.
            Assert.Equal(7, await TestTriggerHandler.Received.Task.Within());
            // Removing all three subscribers keeps them out of the other tests that use the shared
            // hub.
            _triggers.UnsubscribeFromAll(first);
            _triggers.UnsubscribeFromAll(second);
            _triggers.UnsubscribeFromAll(failing);
        }

        [Fact]
        public async Task Unsubscribe_And_UnsubscribeFromAll_StopDelivery()
        {
            var unsubscribed = new object();
            var cleared = new object();
            var witness = new object();
            var calls = new List<string>();
            // Kept in a variable so Unsubscribe receives the very delegate instance that was
            // subscribed.
            Action<TestTrigger> handler = t => calls.Add("unsubscribed");
            await _triggers.Subscribe(unsubscribed, handler);
            await _triggers.Subscribe<TestTrigger>(cleared, t => calls.Add("cleared"));
            // cleared is subscribed to two trigger types, so the test shows UnsubscribeFromAll
            // removes both of them for that subscriber.
            await _triggers.Subscribe<OtherTrigger>(cleared, t => calls.Add("cleared other"));
            var trigger = new TaskCompletionSource<bool>();
            var other = new TaskCompletionSource<bool>();
            // witness stays subscribed; its completion proves each push was delivered, so the
            // empty list means the other handlers were skipped rather than still pending.
            await _triggers.Subscribe<TestTrigger>(witness, t => trigger.TrySetResult(true));
            await _triggers.Subscribe<OtherTrigger>(witness, t => other.TrySetResult(true));

            await _triggers.Unsubscribe(unsubscribed, handler);
            _triggers.UnsubscribeFromAll(cleared);
            await _triggers.Push(new TestTrigger());
            await _triggers.Push(new OtherTrigger());

            // Handlers run in subscription order, so the witness, subscribed last, runs last.
            await trigger.Task.Within();
            await other.Task.Within();
            Assert.Empty(calls);
            _triggers.UnsubscribeFromAll(witness);
        }
    }

    public class SchedulerTests
    {
        [Fact]
        public async Task ScheduledJob_RunsWithItsParameters()
        {
            var scheduler = TestHost.Container.Resolve<ISchedulerService>();
            // The scheduler may already be started, because the lifetime test shares this
            // container, so Start is called only when needed.
            if (!TestHost.Container.Resolve<IScheduler>().IsStarted)
                await scheduler.Start();
            TestJob.Ran = new TaskCompletionSource<TestJobParameters>();

            // Despite the 3600-second interval, the job is expected to run within Within's ten
            // seconds, and every field, including the two that TestJobParameters adds, must arrive
            // unchanged.
            await scheduler.ScheduleJob(typeof(TestJob), new TestJobParameters { JobId = "test-job", IntervalInSeconds = 3600, Message = "hello", Count = 3 });

            var parameters = await TestJob.Ran.Task.Within();
            Assert.Equal("test-job", parameters.JobId);
            Assert.Equal(3600, parameters.IntervalInSeconds);
            Assert.Equal("hello", parameters.Message);
            Assert.Equal(3, parameters.Count);
            // True shows the job was found by its JobId; deleting it also stops the hourly job
            // from running during later tests.
            Assert.True(await scheduler.DeleteJob("test-job"));
        }

        [Fact]
        public async Task ScheduleJob_WithoutId_Throws()
        {
            var scheduler = TestHost.Container.Resolve<ISchedulerService>();

            // ThrowsAsync<Exception> matches only the exact Exception type, not a subclass, and
            // the message is checked word for word.
            var error = await Assert.ThrowsAsync<Exception>(() => scheduler.ScheduleJob(typeof(TestJob), new TestJobParameters()));
            Assert.Equal("Job Id cannot be null", error.Message);
        }
    }

    public class LocalizationTests
    {
        [Fact]
        public void SetLanguage_RaisesChange_UnknownCodeFallsBackToEnglish()
        {
            // A new instance rather than the static Loc, so the language change stays inside this
            // test.
            var service = new LocalizationService();
            var changed = new List<string>();
            service.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            service.SetLanguage("xx");

            Assert.Equal("en", service.CurrentLanguage);
            // "Item[]" is the change name used for an indexer, so anything bound through the
            // indexer reads its texts again.
            Assert.Contains("Item[]", changed);
            // English is the only language this service offers here, which is why the unknown code
            // "xx" resolves to "en".
            Assert.Equal("en", Assert.Single(service.AvailableLanguages).Code);
        }

        [Fact]
        public void Get_FormatsArguments_MissingKeyGivesKey()
        {
            // Loc is static; setting a fresh service makes the lookups below start from the
            // default language.
            Loc.Set(new LocalizationService());

            // The key's text has a placeholder that the extra argument is formatted into.
            Assert.Equal("Try FTPie", Loc.Get("Chrome.Promo.Try", "FTPie"));
            Assert.Equal("Settings", Loc.Get("Settings.Title"));
            // A missing key yields the key itself, neither an exception nor an empty string.
            Assert.Equal("No.Such.Key", Loc.Get("No.Such.Key"));
        }
    }
}
