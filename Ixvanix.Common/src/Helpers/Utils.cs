/*
 * General helpers built on Newtonsoft.Json and reflection: JSON parsing, cloning and
 * serialization, setting properties and creating instances by reflection, decimal precision,
 * random strings, swallowing errors and copying directories recursively. The two random methods
 * share one static Random; the other methods keep no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixvanix.Common.Helpers
{
    public static class Utils
    {
        public static void SetProperty(this object obj, string propName, string propValue)
        {
            // Throws if the type has no public property with that name; the property must accept a
            // string value.
            obj.GetType().GetProperty(propName).SetValue(obj, propValue, null);
        }

        public static T ParseJsonObject<T>(string json)
            where T : class
        {
            if (string.IsNullOrEmpty(json))
                return null;
            // JObject.Parse throws on arrays or invalid text, which makes sure the root is a JSON
            // object before the typed deserialization.
            return JsonConvert.DeserializeObject<T>(JObject.Parse(json).ToString());
        }

        public static T ParseJsonObjectWithIgnoringError<T>(string json)
            where T : class
        {
            if (string.IsNullOrEmpty(json))
                return null;

            var jsonObject = JObject.Parse(json);
            // The handler marks every error as handled, so members that fail to convert are
            // skipped instead of stopping the deserialization.
            var settings = new JsonSerializerSettings {Error = HandleDeserializationError};
            return JsonConvert.DeserializeObject<T>(jsonObject.ToString(), settings);
        }

        private static void HandleDeserializationError(object sender, Newtonsoft.Json.Serialization.ErrorEventArgs errorArgs)
        {
            var currentError = errorArgs.ErrorContext.Error.Message;

            // Ignore errors
            errorArgs.ErrorContext.Handled = true;
        }

        public static T DeepClone<T>(this T obj)
            where T : class
        {
            // TypeNameHandling.All writes $type into the JSON, so nested members come back as
            // their runtime types, and the copy is built as obj's runtime type; a null obj throws
            // at GetType.
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.All
            };
            string json = JsonConvert.SerializeObject(obj, settings);
            return JsonConvert.DeserializeObject(JObject.Parse(json).ToString(), obj.GetType(), settings) as T;
        }

        public static List<T> ParseJsonArray<T>(string json)
            where T : class, new()
        {
            // Throws unless the JSON root is an array.
            return JsonConvert.DeserializeObject<List<T>>(JArray.Parse(json).ToString());
        }

        public static T Instantiate<T>(Type type, params object[] par)
            where T : class
        {
            // Non-public constructors are allowed too; the result is null when the created object
            // is not a T.
            return Activator.CreateInstance(
                type,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                par,
                null
                ) as T;
        }

        public static decimal? GetDoubleMinValueFromPrecision(int? precision)
        {
            if (precision == null)
                return null;

            // Divides 1 by 10 once per unit of precision: 3 gives 0.001, while 0 or a negative
            // value gives 1.
            decimal value = 1;
            for (int i = 0; i < precision; ++i)
                value /= 10;

            return value;
        }

        public static bool IsAnyNull(params object[] values)
        {
            return values.Any(c => c == null);
        }

        public static string ToJsonString(object o, Formatting formatting = Formatting.None)
        {
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = formatting
            };
            return JsonConvert.SerializeObject(o, settings);
        }

        /// <summary>
        /// Seeded once from the clock's ticks, truncated to int, and shared by RandomString and
        /// RandomInt.
        /// </summary>
        private static readonly Random Random = new Random((int)DateTime.Now.Ticks);
        public static string RandomString(int size)
        {
            var builder = new StringBuilder();
            for (var i = 0; i < size; i++)
            {
                //26 letters in the alfabet, ascii + 65 for the capital letters
                var ch = Convert.ToChar(Convert.ToInt32(Math.Floor((26 * Random.NextDouble()) + 65)));
                builder.Append(ch);
            }
            return builder.ToString();
        }

        public static int RandomInt(int maxValue)
        {
            return Random.Next(maxValue);
        }

        public static bool IsUnitTest()
        {
            // Treats the run as a test run when any loaded assembly's full name starts with xunit.
            return AppDomain.CurrentDomain.GetAssemblies().Any(c => c.FullName.StartsWith("xunit"));
        }

        public static int? GetPrecision(decimal? num)
        {
            if (num == null)
                return null;
            // Counts the digits after the current culture's currency decimal separator, ignoring
            // trailing zeros: 1.2500 splits to "2500", which is trimmed to "25", giving 2. A whole
            // number gives 0.
            return (num.ToString().Split(Convert.ToChar(System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator)).ElementAtOrDefault(1) ?? string.Empty).TrimEnd('0').Length;
        }

        public static int? GetPrecision(double? num)
        {
            if (num == null)
                return null;
            return (num.ToString().Split(Convert.ToChar(System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator)).ElementAtOrDefault(1) ?? string.Empty).TrimEnd('0').Length;
        }

        /// <summary>
        /// Awaits the task and swallows any exception, including cancellation.
        /// </summary>
        public static async Task IgnoreAllErrors(this Task task)
        {
            try
            {
                await task;
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Returns true when the action completes, and false when it throws.
        /// </summary>
        public static bool IgnoreExceptions(Action act)
        {
            try
            {
                act();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the folder tree recursively and creates target folders as needed; files that
        /// already exist at the target are left as they are.
        /// </summary>
        public static void Copy(string sourceDir, string targetDir)
        {
            Directory.CreateDirectory(targetDir);

            foreach (var file in Directory.GetFiles(sourceDir))
            {
                var targetPath = Path.Combine(targetDir, Path.GetFileName(file));
                if (!File.Exists(targetPath))
                {
                    File.Copy(file, targetPath);
                }
            }

            foreach (var directory in Directory.GetDirectories(sourceDir))
                Copy(directory, Path.Combine(targetDir, Path.GetFileName(directory)));
        }
    }
}
