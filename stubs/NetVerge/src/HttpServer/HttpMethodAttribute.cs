// Replacement of NetVerge's route attribute: [HttpMethod("GET", "/notes/{id}")] or a trailing "/*".
using System;

namespace NetVerge.HttpServer
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class HttpMethodAttribute : Attribute
    {
        public HttpMethodAttribute(string verb, string route)
        {
            Verb = verb;
            Route = route;
        }

        public string Verb { get; }

        public string Route { get; }
    }
}
