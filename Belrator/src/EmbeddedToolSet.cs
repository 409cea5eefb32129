using System.Threading.Tasks;
using Mcp.Bridge;
using Newtonsoft.Json.Linq;

/// <summary>
/// The app's tool-set for the MCP bridge: McpToolCatalog's tools, each call run on the UI
/// dispatcher because the tab and editor tools read view models.
/// </summary>
internal sealed class EmbeddedToolSet : IMcpToolSet
{
    public static readonly EmbeddedToolSet Instance = new EmbeddedToolSet();

    private EmbeddedToolSet()
    {
    }

    public JArray GetToolDefinitions() => McpToolCatalog.GetToolDefinitions();

    public Task<JObject> CallToolAsync(string name, JToken arguments)
    {
        return McpBridge.RunOnDispatcherAsync(() => McpToolCatalog.DispatchToolAsync(name, arguments));
    }
}
