/*
 * Declares the app's core service contracts: settings access, trigger publish and subscribe, job
 * scheduling, service start-up and shut-down, Autofac registration and app info. The
 * implementations shown elsewhere (SettingsService, BaseScheduledJob, BuildUp) connect to these
 * through the container.
 */
using Autofac;
using Ixvanix.Common.Jobs;
using Ixvanix.Models.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixvanix.Common
{
    public interface ISettingService
    {
        /// <summary>
        /// The shown SettingsService looks a settings object up by the full name of T, so each
        /// settings type is stored once.
        /// </summary>
        T GetSettings<T>() where T : SettingsBase;
        void ResetSettings();
    }

    public interface ITriggerService
    {
        Task Push<T>(T trigger);
        Task Subscribe<T>(object subscriber, Action<T> handler);
        Task Unsubscribe<T>(object subscriber, Action<T> handler = null!);
        void UnsubscribeFromAll(object subscriber);
    }

    public interface ISchedulerService
    {
        Task Start();
        Task Stop();
        Task<List<ScheduledJobInfo>> GetJobs();
        Task<bool> DeleteJob(string jobId);
        void Clear();
        /// <summary>
        /// The type is expected to be a job; the shown BaseScheduledJob rebuilds the parameters
        /// from the job's data entries when it runs.
        /// </summary>
        Task ScheduleJob(Type type, BaseScheduledJobParameters parameters);
        bool IsEmpty();
        Task RunJob(Type type, BaseScheduledJobParameters parameters);
    }

    public interface IModulesLifetimeService
    {
        Task InitializeServices();
        Task InitializeServices(params Type[] types);
        Task FinalizeServices();
    }

    public interface IServicesRegistration
    {
        void Register(ContainerBuilder builder);
    }

    public interface IAppInfoService
    {
        string Version { get; }
        string DataDir { get; }
    }

    /// <summary>
    /// Called by BuildUp once the object's properties are filled from the container.
    /// </summary>
    public interface IBuildUpInitialize
    {
        void OnBuiltUp();
    }
}
