/*
 * Converts an object to JSON and adds each top-level property to Quartz job data as a string. For
 * example, an object with JobId "a" and Priority 5 becomes the entries "a" and "5".
 */
using Newtonsoft.Json.Linq;
using Quartz;

namespace Ixvanix.Common.SDK
{
    public static class MiscExtensions
    {
        public static JobBuilder FillParameters(this JobBuilder jobBuilder, object obj)
        {
            var jobData = JObject.FromObject(obj);
            foreach (var item in jobData)
            {
                jobBuilder.UsingJobData(item.Key, item.Value.ToString());
            }

            return jobBuilder;
        }
    }
}
