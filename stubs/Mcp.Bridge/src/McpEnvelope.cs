// Replacement of Mcp.Bridge's envelope helpers: argument readers and the {ok, error, message} answer shape.
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Mcp.Bridge
{
    public static class McpEnvelope
    {
        /// <summary>A string argument, or null when absent or null; other values give their text.</summary>
        public static string Str(JToken arguments, string name)
        {
            var value = (arguments as JObject)?[name] as JValue;
            return value == null || value.Type == JTokenType.Null ? null : value.ToString(CultureInfo.InvariantCulture);
        }

        public static bool Bool(JToken arguments, string name, bool defaultValue)
        {
            var value = (arguments as JObject)?[name];
            if (value?.Type == JTokenType.Boolean) return (bool)value;
            return value?.Type == JTokenType.String && bool.TryParse((string)value, out var parsed) ? parsed : defaultValue;
        }

        public static int Int(JToken arguments, string name, int defaultValue)
        {
            var value = (arguments as JObject)?[name];
            switch (value?.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    return (int)(double)value;
                case JTokenType.String:
                    return int.TryParse((string)value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : defaultValue;
                default:
                    return defaultValue;
            }
        }

        /// <summary>{"ok": true} followed by the body's members.</summary>
        public static JObject Ok(JObject body)
        {
            var result = new JObject { ["ok"] = true };
            if (body != null)
                foreach (var property in body.Properties())
                    result[property.Name] = property.Value;
            return result;
        }

        public static JObject Fail(string code, string message) => new JObject
        {
            ["ok"] = false,
            ["error"] = code,
            ["message"] = message
        };
    }
}
