/*
 * Tests McpLauncher, the stdio side of the MCP bridge, which reads JSON-RPC lines from a reader
 * and writes one answer line per request. With no reachable app it answers from the tools cache
 * and reports the app as not running; with a live discovery file the app's own answers come back.
 * Each test points XDG_DATA_HOME at a fresh temporary folder, and Dispose restores the variable
 * and clears the container the forwarding test installs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Ixvanix.App.Services.HttpHandlers;
using Ixvanix.Common;
using Mcp.Bridge;
using NetVerge.HttpServer;
using Newtonsoft.Json.Linq;
using Xunit;

public class McpLauncherTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "app-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly Host _host;

    public McpLauncherTests()
    {
        // The launcher finds the data folder under LocalApplicationData, which Mono takes from XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
        // This is the folder the launcher will search; the assert checks the variable took effect
        // before anything is written there.
        _host = new Host(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelratorData"));
        Assert.StartsWith(_root, _host.DataDir);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        // Clears the static container the forwarding test sets, so it does not leak into other
        // tests.
        McpServerTests.ContainerField.SetValue(null, null);
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    /// <summary>
    /// Joins the messages into newline-ended lines, as a client writes them on stdin.
    /// </summary>
    private static Task<JObject[]> Run(params string[] messages) => Run(new StringReader(string.Join("\n", messages) + "\n"));

    private static async Task<JObject[]> Run(TextReader input)
    {
        var output = new StringWriter();
        await McpLauncher.RunLauncherAsync(input, output);
        // Output lines must end in LF alone; each non-empty line is then parsed as one JSON
        // object.
        Assert.DoesNotContain("\r", output.ToString());
        return output.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToArray();
    }

    /// <summary>
    /// A tool's payload is JSON text inside the first content item, so it is parsed a second time.
    /// </summary>
    private static JObject ToolResult(JObject answer) => JObject.Parse((string)answer["result"]["content"][0]["text"]);

    /// <summary>
    /// The switch matches in any case, with or without leading dashes, anywhere in the arguments;
    /// '--mcp' and no arguments do not.
    /// </summary>
    [Theory]
    [InlineData(true, "mcp-stdio")]
    [InlineData(true, "--verbose", "--MCP-STDIO")]
    [InlineData(false, "--mcp")]
    [InlineData(false)]
    public void RecognisesTheStdioSwitchInAnyCase(bool expected, params string[] args)
    {
        Assert.Equal(expected, McpLauncher.IsMcpStdioRequested(args));
    }

    [Fact]
    public async Task WithoutTheAppItAnswersFromTheToolsCache()
    {
        // Only the cache is written, no discovery file, so the launcher has no app to reach.
        new BridgeDiscovery(_host).WriteToolsCache(new Tools());

        var answers = await Run(
            "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2024-11-05\"}}",
            "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}",
            "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}",
            "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"belrator_status\",\"arguments\":{}}}",
            "{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"tools/call\",\"params\":{\"name\":\"belrator_read_note\",\"arguments\":{\"id\":\"x\"}}}",
            "{\"jsonrpc\":\"2.0\",\"id\":5,\"method\":\"ping\"}");

        // Six lines give five answers in request order: the initialized notification gets none.
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, answers.Select(a => (int)a["id"]));
        Assert.Equal("2024-11-05", (string)answers[0]["result"]["protocolVersion"]);
        Assert.Equal("belrator", (string)answers[0]["result"]["serverInfo"]["name"]);
        Assert.Equal(new[] { "belrator_status", "belrator_read_note" }, answers[1]["result"]["tools"].Select(t => (string)t["name"]));
        // Status answers offline as a normal result, while a note tool fails with NOT_RUNNING and
        // isError set.
        Assert.False((bool)ToolResult(answers[2])["running"]);
        Assert.False((bool)answers[2]["result"]["isError"]);
        Assert.Equal("NOT_RUNNING", (string)ToolResult(answers[3])["error"]);
        Assert.True((bool)answers[3]["result"]["isError"]);
        Assert.NotNull(answers[4]["result"]);
    }

    [Fact]
    public async Task WithoutACacheToolsListIsEmpty()
    {
        var answers = await Run("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}", "not json");

        Assert.Empty(answers[0]["result"]["tools"]);
        // The line that is not JSON gets the JSON-RPC parse error -32700.
        Assert.Equal(-32700, (int)answers[1]["error"]["code"]);
    }

    [Fact]
    public async Task ADiscoveryFileWhoseServerIsGoneFallsBackToOffline()
    {
        // Nothing listens on port 1, so the discovery file names a server that is gone.
        new BridgeDiscovery(_host).WriteDiscoveryFile(1, "http://localhost:1", "mcp", null);

        var answers = await Run("{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"tools/call\",\"params\":{\"name\":\"belrator_status\"}}");

        Assert.False((bool)ToolResult(answers[0])["running"]);
    }

    [Fact]
    public async Task WithTheAppRunningItForwardsAndRereadsARenewedToken()
    {
        // The app's side: the real controller, its discovery published in the data folder the launcher reads.
        var builder = new ContainerBuilder();
        builder.RegisterInstance(new TestAppInfo(_host.DataDir)).As<IAppInfoService>();
        McpServerTests.ContainerField.SetValue(null, builder.Build());
        HttpServer.AddHandler(new McpHttpController());
        HttpServer.Start();
        McpBridgeHelper.WriteDiscovery();
        var old = McpBridgeHelper.GetToken();

        // The token is renewed before the launcher reads the second line, so later forwards need
        // the new token.
        var answers = await Run(new RenewingReader(
            "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2024-11-05\"}}",
            "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}",
            "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}",
            "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"resources/list\"}"));

        // The app answered (its version, not the launcher's), also after the token was renewed under the launcher.
        Assert.NotEqual(old, McpBridgeHelper.GetToken());
        // Four lines, one a notification, give three answers.
        Assert.Equal(3, answers.Length);
        Assert.Equal("9.9.9", (string)answers[0]["result"]["serverInfo"]["version"]);
        // belrator_write_note is not in the offline Tools set, so its presence shows the list came
        // from the app.
        Assert.Contains(answers[1]["result"]["tools"], t => (string)t["name"] == "belrator_write_note");
        // The app's JSON-RPC error comes through as the app sent it.
        Assert.Equal((-32601, "Method not found: resources/list"), ((int)answers[2]["error"]["code"], (string)answers[2]["error"]["message"]));
    }

    /// <summary>
    /// Fixed IMcpHost for the launcher side: the temporary data folder, fixed name and version, and
    /// a log that drops messages.
    /// </summary>
    private sealed class Host : IMcpHost
    {
        public Host(string dataDir) => DataDir = dataDir;
        public string DataDir { get; }
        public string AppVersion => "9.9.9";
        public string ServerName => "belrator";
        public bool Enabled => true;
        public bool WriteEnabled => true;
        public bool AutomationEnabled => false;
        public void Log(string message, Exception ex = null) { }
    }

    /// <summary>
    /// Offline tool set whose two definitions fill the tools cache; any call returns an empty
    /// success envelope.
    /// </summary>
    private sealed class Tools : IMcpToolSet
    {
        public JArray GetToolDefinitions() => new JArray(
            new JObject { ["name"] = "belrator_status", ["inputSchema"] = new JObject { ["type"] = "object" } },
            new JObject { ["name"] = "belrator_read_note", ["inputSchema"] = new JObject { ["type"] = "object" } });

        public Task<JObject> CallToolAsync(string name, JToken arguments) =>
            Task.FromResult(McpEnvelope.Ok(new JObject()));
    }

    // Renews the app's token before handing out the second line, as the MCP settings do while a client is connected.
    private sealed class RenewingReader : StringReader
    {
        /// <summary>
        /// Counts lines handed out, so the token is renewed once, before the second.
        /// </summary>
        private int _lines;

        public RenewingReader(params string[] lines) : base(string.Join("\n", lines) + "\n") { }

        public override Task<string> ReadLineAsync()
        {
            if (++_lines == 2) McpBridgeHelper.RenewToken();
            return base.ReadLineAsync();
        }
    }
}
