/*
 * Serves one shared tool-set over HTTP in two ways. POST /rpc passes the raw body to a JSON-RPC
 * handler that is built lazily and held statically. Every other route packs its query, route or
 * body values into a JObject and runs one named tool through Rest. Both paths check
 * McpBridgeHelper.IsAuthorizedRequest before any tool or protocol work. Results and errors go back
 * through McpBridgeHelper as JSON.
 */
using Mcp.Bridge;
using NetVerge.HttpServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace Ixvanix.App.Services.HttpHandlers;

/// <summary>
/// The MCP bridge.
///
/// POST /rpc is the MCP JSON-RPC transport over the shared tool-set. The other
/// routes serve the same tool-set as plain JSON for any caller that cannot speak
/// JSON-RPC.
/// </summary>
internal class McpHttpController : IHttpController
{
    /// <summary>
    /// Filled on first use by the Protocol getter; because it is static, every controller instance
    /// shares the one handler.
    /// </summary>
    private static McpRpc _protocol;

    public string HttpRequestHandlerId => "mcp";

    // Built once, over the shared tool-set.
    private static McpRpc Protocol =>
        _protocol ??= new McpRpc(McpBridge.McpHost, (IMcpToolSet)EmbeddedToolSet.Instance);

    public Task LogRequestError(System.Exception exception)
    {
        // Failures the server reports for a request are logged as fatal under the fixed "MCP
        // bridge" source, and the already completed task signals that nothing more follows.
        ErrorLogger.LogFatal("MCP bridge", exception);
        return Task.CompletedTask;
    }

    [HttpMethod("GET", "/status")]
    public Task Status(HttpRequestArgs args) =>
        Rest(args, "belrator_status", new JObject());

    [HttpMethod("GET", "/notes")]
    public Task ListNotes(HttpRequestArgs args)
    {
        // With no query string the null-conditional yields null, so the "category" key is still
        // set, holding a null value.
        var arguments = new JObject { ["category"] = args.Request.QueryVariables?["category"] };
        return Rest(args, "belrator_list_notes", arguments);
    }

    [HttpMethod("GET", "/notes/{id}")]
    public Task ReadNote(HttpRequestArgs args)
    {
        var arguments = new JObject
        {
            ["id"] = args.Request.BoundVariables["id"],
            ["format"] = args.Request.QueryVariables?["format"],
        };
        return Rest(args, "belrator_read_note", arguments);
    }

    [HttpMethod("GET", "/tabs")]
    public Task Tabs(HttpRequestArgs args)
        => Rest(args, "belrator_tabs", new JObject());

    [HttpMethod("POST", "/notes/star")]
    public Task StarNote(HttpRequestArgs args)
        => Rest(args, "belrator_star_note", Body(args));

    [HttpMethod("POST", "/lock")]
    public Task LockVault(HttpRequestArgs args)
        => Rest(args, "belrator_lock", Body(args));

    [HttpMethod("GET", "/search")]
    public Task SearchNotes(HttpRequestArgs args)
    {
        // The short query key "q" is passed on under the tool's argument name "query".
        var arguments = new JObject { ["query"] = args.Request.QueryVariables?["q"] };
        return Rest(args, "belrator_search_notes", arguments);
    }

    [HttpMethod("POST", "/notes/append")]
    public Task AppendNote(HttpRequestArgs args) =>
        Rest(args, "belrator_append_note", Body(args));

    [HttpMethod("POST", "/notes/write")]
    public Task WriteNote(HttpRequestArgs args) =>
        Rest(args, "belrator_write_note", Body(args));

    [HttpMethod("POST", "/notes/create")]
    public Task CreateNote(HttpRequestArgs args) =>
        Rest(args, "belrator_create_note", Body(args));

    [HttpMethod("POST", "/notes/rename")]
    public Task RenameNote(HttpRequestArgs args) =>
        Rest(args, "belrator_rename_note", Body(args));

    [HttpMethod("POST", "/notes/open")]
    public Task OpenNote(HttpRequestArgs args) =>
        Rest(args, "belrator_open_note", Body(args));

    // ---- UI ----------------------------------------------------------------

    [HttpMethod("GET", "/ui/tree")]
    public Task UiTree(HttpRequestArgs args)
    {
        // Only the exact text "false" turns properties off; a missing value, or any other value
        // including "False", gives true.
        var arguments = new JObject { ["properties"] = args.Request.QueryVariables?["properties"] != "false" };
        return Rest(args, "belrator_ui_tree", arguments);
    }

    [HttpMethod("POST", "/ui/get")]
    public Task UiGet(HttpRequestArgs args) => Rest(args, "belrator_ui_get", Body(args));

    [HttpMethod("POST", "/ui/set")]
    public Task UiSet(HttpRequestArgs args) => Rest(args, "belrator_ui_set", Body(args));

    [HttpMethod("POST", "/ui/invoke")]
    public Task UiInvoke(HttpRequestArgs args) => Rest(args, "belrator_ui_invoke", Body(args));

    [HttpMethod("POST", "/ui/wait")]
    public Task UiWait(HttpRequestArgs args) => Rest(args, "belrator_ui_wait", Body(args));

    [HttpMethod("POST", "/ui/type")]
    public Task UiType(HttpRequestArgs args) => Rest(args, "belrator_ui_type", Body(args));

    [HttpMethod("GET", "/ui/screenshot")]
    public Task UiScreenshot(HttpRequestArgs args) =>
        Rest(args, "belrator_screenshot", new JObject { ["mode"] = args.Request.QueryVariables?["mode"] });

    [HttpMethod("GET", "/ui/logs")]
    public Task UiLogs(HttpRequestArgs args)
    {
        var lines = args.Request.QueryVariables?["lines"];
        var arguments = new JObject();
        // A missing or non-numeric value leaves the key out: ?lines=50 sends {"lines":50}, while
        // ?lines=abc sends {}.
        if (int.TryParse(lines, out var count))
            arguments["lines"] = count;
        return Rest(args, "belrator_logs", arguments);
    }

    [HttpMethod("POST", "/unlock")]
    public Task Unlock(HttpRequestArgs args) =>
        Rest(args, "belrator_unlock", Body(args));

    // ---- transports ---------------------------------------------------------

    /// <summary>
    /// The MCP JSON-RPC endpoint: the request body goes to the protocol handler
    /// and its answer is written back as JSON.
    /// </summary>
    [HttpMethod("POST", "/rpc")]
    public async Task Rpc(HttpRequestArgs args)
    {
        // The body is read before the authorization check, but an unauthorized request gets
        // UNAUTHORIZED and never reaches the protocol handler.
        var raw = args.Request.GetContentBody();

        if (!McpBridgeHelper.IsAuthorizedRequest(args))
        {
            McpBridgeHelper.WriteError(args, "UNAUTHORIZED", null);
            return;
        }

        var response = await Protocol.Handle(raw);

        // A null answer from the handler is written as an empty body, still labelled
        // application/json.
        args.Response.WriteString(response ?? string.Empty, "application/json");
    }

    /// <summary>
    /// A REST-shaped route: run one tool of the shared tool-set, as /rpc does, and write
    /// the result as JSON. Unauthorized requests are turned away first.
    /// </summary>
    private static async Task Rest(HttpRequestArgs args, string tool, JObject arguments)
    {
        if (!McpBridgeHelper.IsAuthorizedRequest(args))
        {
            McpBridgeHelper.WriteError(args, "UNAUTHORIZED", null);
            return;
        }

        try
        {
            // The tool is called directly on the tool-set, not through the JSON-RPC handler, so no
            // JSON-RPC envelope wraps the result.
            var result = await EmbeddedToolSet.Instance.CallToolAsync(tool, arguments);
            McpBridgeHelper.WriteJson(args, result.ToString(Formatting.Indented));
        }
        catch (System.Exception exception)
        {
            // Any exception is logged with the tool name, and its message goes back to the caller
            // as an INTERNAL error.
            ErrorLogger.LogFatal($"MCP bridge: {tool}", exception);
            McpBridgeHelper.WriteError(args, "INTERNAL", exception.Message);
        }
    }

    private static JObject Body(HttpRequestArgs args)
    {
        try
        {
            var text = args.Request.GetContentBody();
            // A blank body becomes {} without parsing.
            return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
        }
        catch
        {
            // Malformed JSON, or valid JSON whose top level is not an object (an array, for
            // instance), also falls back to {}. The tool then sees no arguments instead of the
            // route failing.
            return new JObject();
        }
    }

    // The client's protocol version, or the default one.
    private static string ProtocolVersion(JObject request)
    {
        var requested = McpEnvelope.Str(request["params"], "protocolVersion");
        // An empty protocolVersion is treated the same as a missing one.
        return string.IsNullOrEmpty(requested) ? "2025-06-18" : requested;
    }

    private static void RpcResult(HttpRequestArgs args, JToken id, JObject result)
    {
        // A missing id is written as an explicit JSON null, so the envelope always has an id
        // field.
        var envelope = new JObject { ["jsonrpc"] = "2.0", ["id"] = id ?? JValue.CreateNull(), ["result"] = result };
        McpBridgeHelper.WriteJson(args, envelope.ToString(Formatting.None));
    }

    private static void RpcError(HttpRequestArgs args, JToken id, int code, string message)
    {
        // Has the same shape as RpcResult, but code and message sit under "error" in place of
        // "result".
        var envelope = new JObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id ?? JValue.CreateNull(),
            ["error"] = new JObject { ["code"] = code, ["message"] = message },
        };
        McpBridgeHelper.WriteJson(args, envelope.ToString(Formatting.None));
    }
}
