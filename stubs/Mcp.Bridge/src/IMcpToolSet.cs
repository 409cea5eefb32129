// Replacement of Mcp.Bridge's tool-set contract: the tool definitions and a call by name.
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Mcp.Bridge
{
    public interface IMcpToolSet
    {
        /// <summary>MCP tool definitions: name, description, inputSchema.</summary>
        JArray GetToolDefinitions();

        /// <summary>Runs a tool; the answer is an McpEnvelope object ({ok, error, message, ...}).</summary>
        Task<JObject> CallToolAsync(string name, JToken arguments);
    }
}
