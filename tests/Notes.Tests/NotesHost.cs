/*
 * Gives each notes test a container assembled the way the app assembles its own, on top of a new
 * data folder. After building it, the constructor sets the note entity id on the "main" database
 * and subscribes the host to four note triggers, each of which is recorded into Pushed. WaitFor
 * polls that list, and Dispose removes the subscriptions, disposes the container and deletes the
 * folder.
 */
using Autofac;
using Ixvanix.Common;
using Ixvanix.Common.Implementation;
using Ixvanix.Common.Storage;
using Ixvanix.Models.Models.Misc;
using Ixvanix.Requests;
using Ixvanix.Requests.Requests;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Notes.Tests
{
    /// <summary>
    /// Builds the container as the app does (core assemblies plus the notes module loaded from
    /// Modules/Services), adds what Belrator's registrar gives (logging, app info, LiteDB storage,
    /// request services) over a fresh data folder, and records the note triggers pushed.
    /// </summary>
    public sealed class NotesHost : IDisposable
    {
        /// <summary>
        /// Unique per host, so each test gets a separate database.
        /// </summary>
        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "notes-tests-" + Guid.NewGuid().ToString("N"));
        public readonly IContainer Container;
        /// <summary>
        /// Written by the trigger hub and read by WaitFor; both take its lock.
        /// </summary>
        public readonly List<object> Pushed = new List<object>();

        public NotesHost()
        {
            Directory.CreateDirectory(DataDir);
            // ContainerService registers only the Ixvanix assemblies already loaded.
            GC.KeepAlive(new[] { typeof(RequestsServiceModule).Assembly, typeof(NoteItem).Assembly });
            ContainerService.Initialize(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Modules", "Services"));
            Container = ContainerService.GetContainer();

            var builder = new ContainerBuilder();
            // NullLogger<> is registered directly, so no logger factory is needed.
            builder.RegisterGeneric(typeof(NullLogger<>)).As(typeof(ILogger<>)).SingleInstance();
            builder.RegisterInstance(new TestAppInfo(DataDir)).As<IAppInfoService>();
            builder.RegisterType<StorageService>().Named<IStorageService>("liteDbStorage").SingleInstance();
            builder.RegisterType<CachedStorageService>().As<IStorageService>().SingleInstance()
                .WithParameter("storageKey", "liteDbStorage");
            builder.RegisterModule<RequestsServiceModule>();
#pragma warning disable 618
            // Update adds these registrations to the already built container; the call is marked
            // obsolete, hence warning 618 is suppressed around it.
            builder.Update(Container);
#pragma warning restore 618
            // As DatabaseInitializationHandler does at startup.
            Container.Resolve<IStorageService>().GetDatabase("main").ConfigureEntityId<NoteItem, string>(x => x.Id);

            var triggers = Container.Resolve<ITriggerService>();
            // Wait blocks because a constructor cannot await; the host itself is the subscriber
            // key that Dispose removes.
            triggers.Subscribe<Ixvanix.Requests.Notifications.Notes.NoteCreated>(this, Record).Wait();
            triggers.Subscribe<Ixvanix.Requests.Notifications.Notes.NoteRenamed>(this, Record).Wait();
            triggers.Subscribe<Ixvanix.Requests.Notifications.Notes.NoteDeleted>(this, Record).Wait();
            triggers.Subscribe<Ixvanix.Requests.Notifications.Notes.NoteStarToggled>(this, Record).Wait();
        }

        public INotesRequestsService Notes => Container.Resolve<INotesRequestsService>();

        public INoteEncryptionRequestsService Vault => Container.Resolve<INoteEncryptionRequestsService>();

        public string PathOf(string fileName) => Path.Combine(DataDir, fileName);

        private void Record(object trigger)
        {
            lock (Pushed) Pushed.Add(trigger);
        }

        /// <summary>The trigger the hub delivered that matches, waiting up to five seconds for it.</summary>
        public T WaitFor<T>(Func<T, bool> match)
        {
            // 100 tries spaced 50 ms apart come to about five seconds.
            for (var i = 0; i < 100; i++)
            {
                lock (Pushed)
                {
                    var found = Pushed.OfType<T>().FirstOrDefault(match);
                    if (found != null) return found;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("No " + typeof(T).Name + " was pushed.");
        }

        public void Dispose()
        {
            // Removes the four subscriptions keyed on this host.
            Container.Resolve<ITriggerService>().UnsubscribeFromAll(this);
            Container.Dispose();
            // Only IOException is ignored, for example when a file in the folder is still held
            // open.
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
