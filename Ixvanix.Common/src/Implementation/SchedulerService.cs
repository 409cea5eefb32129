using Ixvanix.Common.Helpers;
using Ixvanix.Common.Jobs;
using Ixvanix.Common.SDK;
using Microsoft.Extensions.Logging;
using Quartz;
using Quartz.Impl.Matchers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixvanix.Common.Implementation
{
    /// <summary>
    /// Represents a scheduler that is responsible for executing background tasks.
    /// </summary>
    public class SchedulerService : ISchedulerService
    {
        private readonly IScheduler _scheduler;
        private readonly ILogger<SchedulerService> _logger;

        /// <summary>
        /// Initializes a new instance of the SchedulerService class.
        /// </summary>
        /// <param name="scheduler">An instance of the Quartz scheduler.</param>
        /// <param name="logger">An instance of the logger.</param>
        public SchedulerService(IScheduler scheduler, ILogger<SchedulerService> logger)
        {
            _scheduler = scheduler;
            _logger = logger;
        }

        /// <summary>
        /// Starts the scheduler.
        /// </summary>
        public async Task Start()
        {
            // Starting twice throws rather than being ignored.
            if (_scheduler.IsStarted)
                throw new Exception("Scheduler is already started");

            await _scheduler.Start();
            // The listeners are added after the start, and a job firing in between is not seen by
            // them.
            _scheduler.ListenerManager.AddJobListener(ContainerExtensions.BuildUp(new Scheduler.JobListener()));
            _scheduler.ListenerManager.AddTriggerListener(ContainerExtensions.BuildUp(new Scheduler.JobTriggerListener()));
        }

        /// <summary>
        /// Stops the scheduler.
        /// </summary>
        public async Task Stop()
        {
            // Stop throws when the scheduler never started or was already shut down, so it cannot
            // be called twice.
            if (!_scheduler.IsStarted)
                throw new Exception("Scheduler is not started");
            if (_scheduler.IsShutdown)
                throw new Exception("Scheduler is already stopped");

            await _scheduler.Shutdown();
        }

        /// <summary>
        /// Gets the list of scheduled jobs.
        /// </summary>
        /// <returns>A list of scheduled jobs.</returns>
        public async Task<List<ScheduledJobInfo>> GetJobs()
        {
            var scheduledJobs = new List<ScheduledJobInfo>();

            // GroupContains matches any group whose name contains the given one, so a job can be
            // listed once for each group name it contains.
            var jobGroupNames = await _scheduler.GetJobGroupNames();
            foreach (var groupName in jobGroupNames)
            {
                var groupMatcher = GroupMatcher<JobKey>.GroupContains(groupName);
                var jobKeys = await _scheduler.GetJobKeys(groupMatcher);

                foreach (var jobKey in jobKeys)
                {
                    var jobDetail = await _scheduler.GetJobDetail(jobKey);
                    scheduledJobs.Add(new ScheduledJobInfo { Id = jobDetail.Key.Name });
                }
            }

            return scheduledJobs;
        }

        /// <summary>
        /// Deletes a job by its ID.
        /// </summary>
        /// <param name="jobId">The ID of the job to delete.</param>
        /// <returns>True if the job is deleted successfully; otherwise, false.</returns>
        public async Task<bool> DeleteJob(string jobId)
        {
            // Only jobs in the default group can be deleted by id; others return false.
            return await _scheduler.DeleteJob(new JobKey(jobId, "DefaultJobGroup"));
        }

        /// <summary>
        /// Clears all scheduled jobs.
        /// </summary>
        public void Clear()
        {
            _scheduler.Clear();
        }

        /// <summary>
        /// Schedules a job for a background task based on the input job parameters.
        /// </summary>
        /// <param name="type">The actual Job type to execute.</param>
        /// <param name="parameters">The parameters for the job.</param>
        public async Task ScheduleJob(Type type, BaseScheduledJobParameters parameters)
        {
            // The id becomes both the job key and the trigger key, so scheduling the same id twice
            // makes Quartz reject the second.
            if (string.IsNullOrEmpty(parameters.JobId))
                throw new Exception("Job Id cannot be null");

            // A null interval passes this check and falls through to the cron expression.
            if (parameters.IntervalInSeconds <= 0)
                throw new Exception("Interval cannot be zero or less");

            var job = JobBuilder.Create(type)
                .WithIdentity(parameters.JobId, "DefaultJobGroup")
                .FillParameters(parameters)
                .Build();

            var triggerBuilder = TriggerBuilder.Create()
                .WithIdentity(parameters.JobId, "DefaultTriggerGroup")
                .WithPriority(parameters.Priority);

            // An interval wins over a cron expression; with neither set, the job runs once.
            if (parameters.IntervalInSeconds != null)
            {
                triggerBuilder = triggerBuilder.WithSimpleSchedule(
                    x => x.WithIntervalInSeconds((int)parameters.IntervalInSeconds).RepeatForever());
            }
            else if (!string.IsNullOrEmpty(parameters.CronExpression))
            {
                triggerBuilder = triggerBuilder.WithCronSchedule(parameters.CronExpression!);
            }

            var trigger = triggerBuilder
                .StartNow()
                .Build();

            await _scheduler.ScheduleJob(job, trigger);
            _logger.LogInformation("Recurrent job is created");
        }

        /// <summary>
        /// Checks if the job list is empty.
        /// </summary>
        /// <returns>True if the job list is empty; otherwise, false.</returns>
        public bool IsEmpty()
        {
            // Blocks on the async call, so calling this from the UI thread can deadlock.
            var jobGroupNames = _scheduler.GetJobGroupNames().Result;
            return !jobGroupNames.Any();
        }

        /// <summary>
        /// Runs the job once, right away, in its own group so it never clashes with a recurring job.
        /// </summary>
        public async Task RunJob(Type type, BaseScheduledJobParameters parameters)
        {
            if (string.IsNullOrEmpty(parameters.JobId))
                throw new Exception("Job Id cannot be null");

            var oneTimeGroup = "OneTimeJobGroup-" + Guid.NewGuid().ToString("N");

            var job = JobBuilder.Create(type)
                .WithIdentity(parameters.JobId, oneTimeGroup)
                .FillParameters(parameters)
                .Build();

            var trigger = TriggerBuilder.Create()
                .WithIdentity(parameters.JobId, oneTimeGroup)
                .WithPriority(parameters.Priority)
                .StartNow()
                .Build();

            await _scheduler.ScheduleJob(job, trigger);
            _logger.LogInformation("One-time job is created");
        }
    }
}
