using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text;

namespace Ixvanix.Notes
{
    /// <summary>
    /// Turns a note's Quill delta JSON into plain lower-cased text and counts matches in it.
    /// </summary>
    public static class TextSearch
    {
        public static string Normalize(string content)
        {
            if (string.IsNullOrEmpty(content))
                return string.Empty;

            JToken token;
            try
            {
                token = JToken.Parse(content);
            }
            catch (JsonException)
            {
                // Content that is not delta JSON is searched as it is.
                return Fold(content);
            }

            var ops = token is JObject obj ? obj["ops"] as JArray : token as JArray;
            if (ops == null)
                return Fold(content);

            var text = new StringBuilder();
            foreach (var op in ops)
            {
                // Only text inserts count; embeds (images, formulas) are objects and are skipped.
                if (op is JObject o && o["insert"]?.Type == JTokenType.String)
                    text.Append((string)o["insert"]);
            }
            return Fold(text.ToString());
        }

        public static int CountOccurrences(string normalizedText, string query)
        {
            var needle = Fold(query);
            if (string.IsNullOrEmpty(normalizedText) || needle.Length == 0)
                return 0;

            var count = 0;
            var index = normalizedText.IndexOf(needle, StringComparison.Ordinal);
            while (index >= 0)
            {
                count++;
                index = normalizedText.IndexOf(needle, index + needle.Length, StringComparison.Ordinal);
            }
            return count;
        }

        private static string Fold(string text)
        {
            return (text ?? string.Empty).ToLowerInvariant();
        }
    }
}
