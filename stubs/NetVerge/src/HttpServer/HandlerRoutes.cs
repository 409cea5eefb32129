// Replacement of NetVerge's routing: the [HttpMethod(verb, route)] methods of one controller,
// matched segment by segment; "{name}" binds one segment, a trailing "*" matches the rest.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace NetVerge.HttpServer
{
    internal sealed class HandlerRoutes
    {
        private readonly List<(HttpMethodAttribute Attribute, string[] Segments, Func<HttpRequestArgs, Task> Invoke)> _routes;

        public HandlerRoutes(IHttpController controller)
        {
            Controller = controller;
            _routes = controller.GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .SelectMany(m => m.GetCustomAttributes<HttpMethodAttribute>(true).Select(a => (a, Split(a.Route), (Func<HttpRequestArgs, Task>)m.CreateDelegate(typeof(Func<HttpRequestArgs, Task>), controller))))
                .ToList();
        }

        public IHttpController Controller { get; }

        public bool TryMatch(string verb, string path, out Func<HttpRequestArgs, Task> invoke, out Dictionary<string, string> bound)
        {
            var parts = Split(path);
            foreach (var route in _routes)
            {
                if (!string.Equals(route.Attribute.Verb, verb, StringComparison.OrdinalIgnoreCase)) continue;
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (!Match(route.Segments, parts, values)) continue;
                invoke = route.Invoke;
                bound = values;
                return true;
            }
            invoke = null;
            bound = null;
            return false;
        }

        private static bool Match(string[] template, string[] parts, Dictionary<string, string> values)
        {
            for (var i = 0; i < template.Length; i++)
            {
                if (template[i] == "*" && i == template.Length - 1) return parts.Length > i;
                if (i >= parts.Length) return false;
                if (template[i].StartsWith("{") && template[i].EndsWith("}"))
                    values[template[i].Substring(1, template[i].Length - 2)] = parts[i];
                else if (!string.Equals(template[i], parts[i], StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return template.Length == parts.Length;
        }

        private static string[] Split(string path) => path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
