/*
 * Relays stdin to the app by keeping one piece of shared state across messages: the parsed
 * discovery object. It is read lazily and reused until a post fails, then cleared so that the next
 * line looks for the app again. Within one message the order is: post, one re-read and retry on a
 * token rejection, then offline handling if nothing was forwarded. Every reply is re-serialized
 * compactly and flushed before the next line is read.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Mcp.Bridge;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// The stdio side of the MCP bridge (`Belrator.exe mcp-stdio`). Each newline-delimited JSON-RPC
/// message from stdin is posted to the running app's /mcp/rpc route, found through the discovery
/// file in the data folder; without a running app, initialize, ping and tools/list are answered
/// from the tools cache. Only JSON-RPC goes to stdout, logs go to stderr. Touches no WPF type.
/// </summary>
internal static class McpLauncher
{
    /// <summary>
    /// UTF8Encoding(false) writes no byte-order mark, so the first reply on stdout begins directly
    /// with JSON.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

    /// <summary>
    /// Either spelling matches, in any position and any case; null arguments mean stdio mode was
    /// not requested.
    /// </summary>
    public static bool IsMcpStdioRequested(string[] args) =>
        args != null && args.Any(a => string.Equals(a, "mcp-stdio", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "--mcp-stdio", StringComparison.OrdinalIgnoreCase));

    public static Task RunLauncherAsync(string[] args) =>
        RunLauncherAsync(new StreamReader(Console.OpenStandardInput(), Utf8), new StreamWriter(Console.OpenStandardOutput(), Utf8));

    internal static async Task RunLauncherAsync(TextReader input, TextWriter output)
    {
        var host = new LauncherHost();
        var discovery = new BridgeDiscovery(host);
        var offline = new McpRpc(host, new OfflineToolSet(discovery));
        JObject app = null;

        // One client serves every message. A request running past ten minutes is cancelled, and
        // that cancellation is not an HttpRequestException, so it lands in the outer catch as a
        // -32603 error while the cached app is kept.
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
        {
            string line;
            // The loop ends only when stdin reports end of stream.
            while ((line = await input.ReadLineAsync()) != null)
            {
                // Blank lines get no reply at all.
                if (string.IsNullOrWhiteSpace(line)) continue;

                string answer;
                try
                {
                    // The discovery file is read only while no app is cached.
                    app = app ?? ReadDiscovery(discovery);
                    answer = null;
                    var forwarded = false;
                    if (app != null)
                    {
                        try
                        {
                            answer = await PostAsync(http, app, line);
                            // A token rotated since the discovery file was read: read it again and retry once.
                            if (IsUnauthorized(answer))
                            {
                                app = ReadDiscovery(discovery);
                                // If the re-read finds no app, forwarded stays false and this line
                                // is answered offline instead.
                                answer = app == null ? null : await PostAsync(http, app, line);
                            }
                            forwarded = app != null;
                        }
                        catch (HttpRequestException ex)
                        {
                            // Clearing the cache sends this line to the offline handler and makes
                            // the next line read the discovery file again.
                            host.Log("Belrator is not answering at " + (string)app["url"] + ", answering offline", ex);
                            app = null;
                        }
                    }

                    // There are three outcomes here. A line that was not forwarded is handled
                    // offline. A reply still marked UNAUTHORIZED after the retry becomes a -32001
                    // error. Any other reply is re-serialized without indentation, so it fits on
                    // one stdout line.
                    if (!forwarded)
                        answer = await offline.Handle(line);
                    else if (IsUnauthorized(answer))
                        answer = Error(line, -32001, "Belrator refused the bridge's token.");
                    else if (!string.IsNullOrWhiteSpace(answer))
                        answer = JToken.Parse(answer).ToString(Formatting.None);
                }
                catch (Exception ex)
                {
                    host.Log("MCP message failed", ex);
                    answer = Error(line, -32603, ex.Message);
                }

                // An empty answer is a notification's.
                if (string.IsNullOrWhiteSpace(answer)) continue;
                // The newline ends the message for the client, and flushing at once keeps a reply
                // from sitting in the buffer.
                await output.WriteAsync(answer + "\n");
                await output.FlushAsync();
            }
        }
    }

    private static JObject ReadDiscovery(BridgeDiscovery discovery)
    {
        try
        {
            var path = discovery.DiscoveryFilePath;
            var file = File.Exists(path) ? JObject.Parse(File.ReadAllText(path, Utf8)) : null;
            // A missing file, unparseable JSON or an empty url all give null, which the loop reads
            // as no running app.
            return string.IsNullOrEmpty((string)file?["url"]) ? null : file;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static async Task<string> PostAsync(HttpClient http, JObject app, string message)
    {
        var handlerId = (string)app["handlerId"];
        // A trailing slash on url is dropped, and a missing handlerId falls back to "mcp". For
        // example, a url ending in "/" with no handlerId gives the url without that slash plus
        // "/mcp/rpc".
        var url = ((string)app["url"]).TrimEnd('/') + "/" + (string.IsNullOrEmpty(handlerId) ? "mcp" : handlerId) + "/rpc";
        using (var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(message, Utf8, "application/json") })
        {
            request.Headers.TryAddWithoutValidation("X-Token", (string)app["token"]);
            using (var response = await http.SendAsync(request))
                // An error status (no MCP route yet, a failed request) counts as an app not answering.
                return await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        }
    }

    private static bool IsUnauthorized(string answer)
    {
        try
        {
            // Only a top-level "error" that is the plain string UNAUTHORIZED counts; an error
            // object does not, and a reply that is not JSON counts as authorized.
            return !string.IsNullOrWhiteSpace(answer) && JToken.Parse(answer) is JObject o && o["error"] is JValue e && (e.Value as string) == "UNAUTHORIZED";
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string Error(string message, int code, string text)
    {
        JToken id = null;
        try
        {
            // The request's id is echoed when the line parses as an object, so a line with "id": 7
            // gets an error with id 7; otherwise the id is null.
            id = (JToken.Parse(message) as JObject)?["id"];
        }
        catch (JsonException)
        {
        }
        return new JObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id ?? JValue.CreateNull(),
            ["error"] = new JObject { ["code"] = code, ["message"] = text }
        }.ToString(Formatting.None);
    }

    /// <summary>The app's data folder, computed the way the app does outside the container.</summary>
    private sealed class LauncherHost : IMcpHost
    {
        public string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelratorData");
        public string AppVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public string ServerName => "belrator";
        public bool Enabled => true;
        /// <summary>
        /// Enabled is fixed on, while writes and automation are reported as off for this host.
        /// </summary>
        public bool WriteEnabled => false;
        public bool AutomationEnabled => false;

        /// <summary>
        /// Only the exception's message is appended, not its stack trace.
        /// </summary>
        public void Log(string message, Exception ex = null) =>
            Console.Error.WriteLine("[belrator mcp-stdio] " + message + (ex == null ? string.Empty : ": " + ex.Message));
    }

    /// <summary>The tools the app last published, answered while the app is not running.</summary>
    private sealed class OfflineToolSet : IMcpToolSet
    {
        private readonly BridgeDiscovery _discovery;

        public OfflineToolSet(BridgeDiscovery discovery)
        {
            _discovery = discovery;
        }

        public JArray GetToolDefinitions()
        {
            try
            {
                var path = _discovery.ToolsCachePath;
                // A missing cache, an unreadable file or a "tools" value that is not an array all
                // give an empty tool list.
                return File.Exists(path) ? JObject.Parse(File.ReadAllText(path, Utf8))["tools"] as JArray ?? new JArray() : new JArray();
            }
            catch (Exception)
            {
                return new JArray();
            }
        }

        /// <summary>
        /// belrator_status succeeds with running false, so a client can tell the app is down; every
        /// other tool name fails with NOT_RUNNING.
        /// </summary>
        public Task<JObject> CallToolAsync(string name, JToken arguments) =>
            Task.FromResult(name == "belrator_status"
                ? McpEnvelope.Ok(new JObject { ["running"] = false, ["message"] = "Belrator is not running. Ask the user to start it." })
                : McpEnvelope.Fail("NOT_RUNNING", "Belrator is not running. Ask the user to start it, then retry."));
    }
}
