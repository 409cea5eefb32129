// Replacement of Mcp.Bridge's JSON-RPC 2.0 handler for MCP: initialize, ping, tools/list and
// tools/call over a tool set; a notification (no id) is answered with null.
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mcp.Bridge
{
    public sealed class McpRpc
    {
        private const string DefaultProtocolVersion = "2025-06-18";

        private readonly IMcpHost _host;
        private readonly IMcpToolSet _toolSet;

        public McpRpc(IMcpHost host, IMcpToolSet toolSet)
        {
            _host = host;
            _toolSet = toolSet;
        }

        /// <summary>Answers one JSON-RPC message; null when it was a notification.</summary>
        public async Task<string> Handle(string json)
        {
            JObject request;
            try
            {
                request = JToken.Parse(json ?? string.Empty) as JObject;
            }
            catch (JsonException)
            {
                return Error(null, -32700, "Parse error");
            }

            var id = request?["id"];
            var method = McpEnvelope.Str(request, "method");
            if (request != null && id == null && method != null)
                return null;
            if (request == null || method == null)
                return Error(id, -32600, "Invalid Request");

            try
            {
                var parameters = request["params"];
                switch (method)
                {
                    case "initialize":
                        var requested = McpEnvelope.Str(parameters, "protocolVersion");
                        return Result(id, new JObject
                        {
                            ["protocolVersion"] = string.IsNullOrEmpty(requested) ? DefaultProtocolVersion : requested,
                            ["capabilities"] = new JObject { ["tools"] = new JObject { ["listChanged"] = false } },
                            ["serverInfo"] = new JObject { ["name"] = _host.ServerName, ["version"] = _host.AppVersion }
                        });
                    case "ping":
                        return Result(id, new JObject());
                    case "tools/list":
                        return Result(id, new JObject { ["tools"] = _toolSet.GetToolDefinitions() });
                    case "tools/call":
                        var name = McpEnvelope.Str(parameters, "name");
                        if (string.IsNullOrEmpty(name))
                            return Error(id, -32602, "Invalid params: tool name is required");
                        return Result(id, await CallTool(name, (parameters as JObject)?["arguments"] as JObject ?? new JObject()));
                    default:
                        return Error(id, -32601, $"Method not found: {method}");
                }
            }
            catch (Exception ex)
            {
                _host.Log($"MCP request '{method}' failed", ex);
                return Error(id, -32603, ex.Message);
            }
        }

        // A tool's answer is its envelope as text content; a failed envelope or a thrown tool is an error result.
        private async Task<JObject> CallTool(string name, JObject arguments)
        {
            JObject envelope;
            try
            {
                envelope = await _toolSet.CallToolAsync(name, arguments);
            }
            catch (Exception ex)
            {
                _host.Log($"MCP tool '{name}' failed", ex);
                envelope = McpEnvelope.Fail("INTERNAL", ex.Message);
            }

            return new JObject
            {
                ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = envelope.ToString(Formatting.Indented) }),
                ["isError"] = envelope.Value<bool?>("ok") == false
            };
        }

        private static string Result(JToken id, JObject result) =>
            new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result }.ToString(Formatting.None);

        private static string Error(JToken id, int code, string message) =>
            new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id ?? JValue.CreateNull(),
                ["error"] = new JObject { ["code"] = code, ["message"] = message }
            }.ToString(Formatting.None);
    }
}
