/*
 * Runs the launcher executable as a child process against temporary install layouts and checks
 * which app-* folder it picks, its exit code and its output. Each test copies the launcher into a
 * fresh root folder and starts it with all three streams redirected. Standard input is written and
 * then closed, both output streams are read concurrently, and the run must end within a minute.
 * The last test installs a real build of the app and speaks MCP over stdio through the launcher,
 * with the bridge answering from a tools cache written beforehand.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mcp.Bridge;
using Newtonsoft.Json.Linq;
using Xunit;

public class LauncherTests : IDisposable
{
    /// <summary>
    /// A unique root per test instance, deleted in Dispose.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The launcher built beside the test assembly; Place and Run copy it into the root.
    /// </summary>
    private static readonly string LauncherExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "belrator-mcp.exe");

    public LauncherTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Creates one version folder holding a copy of the launcher under the app's exe name, and
    /// returns the folder path the child then prints in its error message.
    /// </summary>
    private string Place(string folder)
    {
        var dir = Path.Combine(_root, folder);
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, "Belrator.exe");
        File.Copy(LauncherExe, exe);
        return dir;
    }

    private (int code, string stdout, string stderr) Run(params string[] args) => Run(null, null, args);

    /// <summary>
    /// The launcher is copied into the root on every run, overwriting any earlier copy, so it
    /// searches that root's app-* folders. Both output streams are read asynchronously before the
    /// wait, so a child that fills a pipe cannot block. Stdin is closed even when there is no
    /// input, so a child reading it sees end of stream. Arguments are joined with spaces and are
    /// not quoted.
    /// </summary>
    private (int code, string stdout, string stderr) Run(string input, string dataHome, params string[] args)
    {
        var exe = Path.Combine(_root, "belrator-mcp.exe");
        File.Copy(LauncherExe, exe, true);
        var info = new ProcessStartInfo(exe, string.Join(" ", args))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // Set only when given; otherwise the child inherits the test process's environment.
        if (dataHome != null) info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        using (var p = Process.Start(info))
        {
            if (input != null) p.StandardInput.Write(input);
            p.StandardInput.Close();
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            // Fails the test if the child has not exited after 60 seconds.
            Assert.True(p.WaitForExit(60000));
            return (p.ExitCode, stdout.Result, stderr.Result);
        }
    }

    [Fact]
    public void StartsTheHighestInstalledAppAndPassesItsExitCodeAndOutputBack()
    {
        // The child stands in for Belrator.exe: a copy of the launcher, which finds no app under
        // its own folder and so answers on stderr with that folder and exit code 2.
        Place("app-1.2.0");
        // 1.10.0 must win over 1.2.0, so versions are compared as numbers, not as text; app-broken
        // has no version to parse and is passed over.
        var newest = Place("app-1.10.0");
        Place("app-broken");

        var (code, _, stderr) = Run("--verbose");

        Assert.Equal(2, code);
        Assert.Contains("No installed Belrator found under \"" + newest, stderr);
    }

    [Fact]
    public void PrefersTheFolderMatchingTheVersionOfTheExeBesideIt()
    {
        // The launcher's file version is the version that the copy placed beside the app folders
        // will report.
        var version = FileVersionInfo.GetVersionInfo(LauncherExe).FileVersion;
        // A copy of the launcher beside the folders makes its own version the preferred one, so
        // app-<version> wins over the higher app-99.0.0.
        File.Copy(LauncherExe, Path.Combine(_root, "Belrator.exe"));
        var matching = Place("app-" + version);
        Place("app-99.0.0");

        var (code, _, stderr) = Run();

        Assert.Equal(2, code);
        Assert.Contains("No installed Belrator found under \"" + matching, stderr);
    }

    [Fact]
    public void ReturnsTwoWhenNoAppIsInstalled()
    {
        // The root has no app-* folders, so nothing is started and stdout stays empty.
        var (code, stdout, stderr) = Run();

        Assert.Equal(2, code);
        Assert.Equal("", stdout);
        Assert.Contains("No installed Belrator found", stderr);
    }

    [Fact]
    public void AnMcpClientReachesBelratorMcpStdioThroughTheLauncher()
    {
        // An installed layout: the launcher beside app-1.0.0/ holding Belrator's build output.
        var built = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        // Goes up five levels from the test output folder and reuses its last two folder names to
        // find the app's build output, so both projects must be built with matching output
        // layouts.
        var output = Path.Combine(built.Parent.Parent.Parent.Parent.Parent.FullName, "Belrator", "bin", built.Parent.Name, built.Name);
        var app = Path.Combine(_root, "app-1.0.0");
        // Directories are mirrored into app-1.0.0 first, so each file copy below has its target
        // folder.
        foreach (var dir in Directory.GetDirectories(output, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(output, app));
        foreach (var file in Directory.GetFiles(output, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(output, app));
        // The app is not running: the bridge answers from the tools cache in the data folder
        // (LocalApplicationData, which Mono takes from XDG_DATA_HOME).
        var dataHome = Path.Combine(_root, "data");
        // The cache holds the single belrator_status tool defined by Tools below, so tools/list
        // can be checked while the app is not running.
        new BridgeDiscovery(new Host(Path.Combine(dataHome, "BelratorData"))).WriteToolsCache(new Tools());

        // Three newline-delimited JSON-RPC requests: initialize, tools/list, and a call to the
        // cached status tool.
        var (code, stdout, _) = Run(
            "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-03-26\"}}\n" +
            "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}\n" +
            "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"belrator_status\",\"arguments\":{}}}\n",
            dataHome);

        Assert.Equal(0, code);
        // Each non-empty stdout line is one JSON response, and they are indexed in request order.
        var answers = stdout.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToArray();
        Assert.Equal("2025-03-26", (string)answers[0]["result"]["protocolVersion"]);
        Assert.Equal("belrator_status", (string)answers[1]["result"]["tools"][0]["name"]);
        // The tool result's text is itself JSON, and running is false because no instance of the
        // app is up.
        Assert.False((bool)JObject.Parse((string)answers[2]["result"]["content"][0]["text"])["running"]);
    }

    private sealed class Host : IMcpHost
    {
        public Host(string dataDir) => DataDir = dataDir;
        public string DataDir { get; }
        public string AppVersion => "1.0.0";
        public string ServerName => "belrator";
        public bool Enabled => true;
        public bool WriteEnabled => true;
        public bool AutomationEnabled => false;
        public void Log(string message, Exception ex = null) { }
    }

    private sealed class Tools : IMcpToolSet
    {
        /// <summary>
        /// Supplies the single definition written to the cache, with an object input schema.
        /// </summary>
        public JArray GetToolDefinitions() => new JArray(new JObject { ["name"] = "belrator_status", ["inputSchema"] = new JObject { ["type"] = "object" } });

        public System.Threading.Tasks.Task<JObject> CallToolAsync(string name, JToken arguments) => throw new NotSupportedException();
    }
}
