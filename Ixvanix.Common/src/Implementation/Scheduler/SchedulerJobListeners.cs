using Microsoft.Extensions.Logging;
using Quartz;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvanix.Common.Implementation.Scheduler
{
    /// <summary>
    /// Represents a job listener that logs job execution information.
    /// </summary>
    public class JobListener : IJobListener
    {
        /// <summary>
        /// Logger is filled by property injection in BuildUp; it stays null when built without
        /// that.
        /// </summary>
        public ILogger<JobListener> Logger { get; set; }

        /// <summary>
        /// Gets the name of the job listener.
        /// </summary>
        public string Name => "LogJobListener";

        public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken = default)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Called when a job is about to be executed.
        /// </summary>
        /// <param name="context">The job execution context.</param>
        public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = default)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Called when a job was executed.
        /// </summary>
        /// <param name="context">The job execution context.</param>
        /// <param name="jobException">The exception thrown by the job execution, if any.</param>
        public Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken cancellationToken = default)
        {
            // Only failed runs are logged, using the innermost exception.
            if (jobException != null)
            {
                Logger.LogError(jobException.GetBaseException(), "Job was failed");
            }

            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Represents a custom implementation of ITriggerListener that logs trigger events.
    /// </summary>
    public class JobTriggerListener : ITriggerListener
    {
        /// <summary>
        /// Logger is injected after construction, like the job listener's logger.
        /// </summary>
        public ILogger<JobTriggerListener> Logger { get; set; }

        /// <summary>
        /// Gets the constant name of the trigger listener that logs trigger events.
        /// </summary>
        public string Name => "LogTriggerListener";

        /// <summary>
        /// Handles the completion of a trigger.
        /// </summary>
        /// <param name="trigger">The trigger that has completed.</param>
        /// <param name="context">The job execution context.</param>
        /// <param name="triggerInstructionCode">The scheduler instruction code.</param>
        public Task TriggerComplete(ITrigger trigger, IJobExecutionContext context, SchedulerInstruction triggerInstructionCode, CancellationToken cancellationToken = default)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Called when a Trigger is fired.
        /// </summary>
        /// <param name="trigger">The Trigger that is being fired.</param>
        /// <param name="context">The current job execution context.</param>
        public Task TriggerFired(ITrigger trigger, IJobExecutionContext context, CancellationToken cancellationToken = default)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Logs information about a misfired trigger.
        /// </summary>
        /// <param name="trigger">The misfired trigger.</param>
        public Task TriggerMisfired(ITrigger trigger, CancellationToken cancellationToken = default)
        {
            // Misfires are logged at information level by job name.
            Logger.LogInformation("Trigger misfired {JobType}", trigger.JobKey.Name);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Decides whether to veto the execution of a job; never vetoes.
        /// </summary>
        /// <param name="trigger">The trigger associated with the job.</param>
        /// <param name="context">The job execution context.</param>
        /// <returns>Always false.</returns>
        public Task<bool> VetoJobExecution(ITrigger trigger, IJobExecutionContext context, CancellationToken cancellationToken = default)
        {
            return Task.FromResult<bool>(false);
        }
    }
}
