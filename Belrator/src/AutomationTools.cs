/*
 * Exposes the UI Automation calls as tool methods that return JSON objects. Each public method
 * forwards its arguments to UiAutomation, turning JSON tokens into plain parameters on the way in
 * and turning the UiResult into a JObject on the way out. RegisterResolver hands
 * TranslateParameter to UiAutomation as its parameter resolver. TypeInto first checks whether the
 * target is a password box and refuses unless McpBridge.AllowUnlock is set.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NeatView.Automation;

/// <summary>
/// MCP tools that drive Belrator's native UI through UI Automation.
/// </summary>
internal static partial class AutomationTools
{
    /// <summary>Registers how tool parameters are resolved for UI Automation.</summary>
    public static void RegisterResolver()
    {
        UiAutomation.ParameterResolver = (value, kind) => TranslateParameter(value, kind);
    }

    public static async Task<JObject> GetTree(bool includeHidden)
    {
        return ToJson(await UiAutomation.Tree(includeHidden));
    }

    public static async Task<JObject> GetElement(string selector, string path)
    {
        return ToJson(await UiAutomation.Get(selector, path));
    }

    public static async Task<JObject> SetValue(string selector, string path, JToken value)
    {
        return ToJson(await UiAutomation.Set(selector, path, ToParameter(value)));
    }

    public static async Task<JObject> GetClickables(string selector, bool includeHidden)
    {
        return ToJson(await UiAutomation.Clickables(selector, includeHidden));
    }

    public static async Task<JObject> Click(string selector)
    {
        return ToJson(await UiAutomation.Click(selector));
    }

    /// <summary>
    /// Types into the named element. A password box needs the same permission
    /// belrator_unlock uses, because the two do the same thing to the same control.
    /// </summary>
    public static async Task<JObject> TypeInto(string selector, string value, bool append)
    {
        // The password-box probe runs only when unlocking is not allowed, so with permission on
        // there is a single UiAutomation call.
        if (!McpBridge.AllowUnlock && await IsPasswordBox(selector))
        {
            return Fail(
                "UNLOCK_DISABLED",
                "Typing into a password box needs the same permission as belrator_unlock - otherwise it would be a way around that gate, since both do the same thing to the same control. The user can turn it on with \"Allow it to unlock my notes\" in Settings > MCP.");
        }

        return ToJson(await UiAutomation.TypeInto(selector, value, append));
    }

    /// <summary>Whether the named element is a password box.</summary>
    private static async Task<bool> IsPasswordBox(string selector)
    {
        // The probe calls TypeInto with a null value and append false and reads the "kind" entry
        // of the result. A failed result, or a missing or non-string kind, yields false.
        var result = await UiAutomation.TypeInto(selector, null, false);
        object kind;
        return result.Ok && result.Data.TryGetValue("kind", out kind) && kind as string == "PasswordBox";
    }

    public static async Task<JObject> InvokeAction(string selector, string name, JToken argument)
    {
        return ToJson(await UiAutomation.Invoke(selector, name, ToParameter(argument)));
    }

    public static async Task<JObject> WaitFor(string selector, string kind, JToken condition, int timeout)
    {
        // A null or JSON-null condition becomes null. A string becomes its raw text without
        // quotes, and anything else becomes compact JSON, so the number 5 becomes "5".
        string text = condition == null || condition.Type == JTokenType.Null
            ? null
            : condition.Type == JTokenType.String
                ? condition.Value<string>()
                : condition.ToString(Formatting.None);

        return ToJson(await UiAutomation.Wait(selector, kind, text, timeout));
    }

    public static async Task<JObject> Screenshot(string label, int count)
    {
        // Screenshots go to a "belrator-shots" folder under the user's temp directory.
        var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "belrator-shots");
        return ToJson(await UiAutomation.Screenshot(folder, "belrator", label, count));
    }

    /// <summary>Returns the last lines of the application's log.</summary>
    public static Task<JObject> TailLog(int lines)
    {
        // The log read is synchronous and is wrapped in a completed task, so it has the same
        // Task<JObject> shape as the other tools.
        return Task.FromResult(ToJson(UiAutomation.TailLog(DirectoryConfigurationProvider.GetLogsDir(), lines)));
    }

    private static JObject ToJson(UiResult result)
    {
        // The error is added only on failure and the message only when it is non-empty. Data
        // entries are written last, so a Data key named "ok", "error" or "message" overwrites that
        // field. Null data values become JSON null.
        var json = new JObject { ["ok"] = result.Ok };

        if (!result.Ok)
        {
            json["error"] = result.Error;
        }

        if (!string.IsNullOrEmpty(result.Message))
        {
            json["message"] = result.Message;
        }

        foreach (var pair in result.Data)
        {
            json[pair.Key] = pair.Value == null ? JValue.CreateNull() : JToken.FromObject(pair.Value);
        }

        return json;
    }

    private static object ToParameter(JToken token)
    {
        if (token == null || token.Type == JTokenType.Null)
        {
            return null;
        }

        // Arrays and objects become compact JSON text. Primitive tokens yield their underlying CLR
        // value, or the token's text when that value is null.
        var value = token as JValue;
        if (value == null)
        {
            return token.ToString(Formatting.None);
        }

        return value.Value ?? value.ToString();
    }

    private static JObject Fail(string error, string message)
    {
        // Builds the same ok/error/message shape that ToJson produces for a failed result, but
        // with no data entries.
        return new JObject
        {
            ["ok"] = false,
            ["error"] = error,
            ["message"] = message
        };
    }
}
