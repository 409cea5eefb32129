// Replacement of NetVerge's client-side helper (the one IssueReporter calls through NetVerge):
// serializes a request body to JSON.
using Newtonsoft.Json;

namespace NetVerge
{
    public static class MiscHelpers
    {
        public static string ToJson(object value) => JsonConvert.SerializeObject(value);
    }
}
