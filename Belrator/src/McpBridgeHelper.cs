using System;
using System.Linq;
using Mcp.Bridge;

/// <summary>
/// Publishes the MCP bridge's discovery file and tools cache, and checks the
/// token and writes JSON replies for forwarded requests.
/// </summary>
internal static class McpBridgeHelper
{
    private static BridgeDiscovery _discovery;

    /// <summary>
    /// Created on first use and then reused, so every caller shares one token.
    /// </summary>
    private static BridgeDiscovery Discovery => _discovery ?? (_discovery = new BridgeDiscovery(McpBridge.McpHost));

    /// <summary>
    /// The discovery token.
    /// </summary>
    public static string GetToken() => Discovery.Token;

    /// <summary>
    /// Publish the discovery file and the tools cache.
    /// </summary>
    public static void WriteDiscovery()
    {
        if (McpBridge.Enabled)
            McpLauncher2.PlaceLauncher();

        // A missing server port is written as 0.
        Discovery.WriteDiscoveryFile(NetVerge.HttpServer.HttpServer.Port ?? 0, NetVerge.HttpServer.HttpServer.Url, "mcp", new Newtonsoft.Json.Linq.JObject
        {
            ["unlockTool"] = McpBridge.AllowUnlock
        });
        Discovery.WriteToolsCache(EmbeddedToolSet.Instance);
    }

    public static void RemoveDiscovery() => Discovery.DeleteDiscoveryFile();

    /// <summary>
    /// Rotate the token and publish the discovery file again.
    /// </summary>
    public static void RenewToken()
    {
        Discovery.RotateToken();
        // The discovery file is written again so readers pick up the new token; until then the old
        // file holds a token that no longer authorizes.
        WriteDiscovery();
    }

    // Forwarded requests must carry the discovery token.

    public static bool IsAuthorizedRequest(NetVerge.HttpServer.HttpRequestArgs e)
    {
        // Header name is matched ignoring case; a request with no X-Token header is refused
        // without consulting the token.
        var header = e.Request.Headers.FirstOrDefault(h => string.Equals(h.Name, "X-Token", StringComparison.OrdinalIgnoreCase));
        return header != null && Discovery.IsAuthorized(header.Value);
    }

    public static void WriteJson(NetVerge.HttpServer.HttpRequestArgs e, object body)
    {
        // A string body is taken as already-serialized JSON and written as is; anything else is
        // serialized indented.
        var text = body as string ?? Newtonsoft.Json.JsonConvert.SerializeObject(body, Newtonsoft.Json.Formatting.Indented);
        e.Response.WriteString(text, "application/json; charset=utf-8");
    }

    public static void WriteError(NetVerge.HttpServer.HttpRequestArgs e, string code, string message) => WriteJson(e, McpEnvelope.Fail(code, message).ToString(Newtonsoft.Json.Formatting.Indented));
}
