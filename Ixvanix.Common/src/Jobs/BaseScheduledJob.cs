using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Quartz;
using System.Linq;
using System.Threading.Tasks;

namespace Ixvanix.Common.Jobs
{
    /// <summary>
    /// The scheduler stores each parameter as a string entry of the job data (FillParameters).
    /// </summary>
    public class BaseScheduledJobParameters
    {
        public string JobId { get; set; }
        public int? IntervalInSeconds { get; set; }
        public string? CronExpression { get; set; }
        public int Priority { get; set; } = 5;
    }

    public class ScheduledJobInfo
    {
        public string Id { get; set; }
    }

    public abstract class BaseScheduledJob<TParams> : IJob where TParams : BaseScheduledJobParameters
    {
        protected BaseScheduledJob(ILogger logger)
        {
            Logger = logger;
        }

        protected ILogger Logger { get; }

        public Task Execute(IJobExecutionContext context)
        {
            // Entries hold JSON text for nested values and plain text otherwise; JSON conversion turns
            // them back into the parameter types.
            var data = new JObject(context.MergedJobDataMap.Select(e => new JProperty(e.Key, ParseValue(e.Value?.ToString()))));
            return Execute(data.ToObject<TParams>(), context);
        }

        protected abstract Task Execute(TParams parameters, IJobExecutionContext context);

        private static JToken ParseValue(string? value)
        {
            if (value != null && (value.StartsWith("{") || value.StartsWith("[")))
                return JToken.Parse(value);
            return value == null ? JValue.CreateNull() : new JValue(value);
        }
    }
}
