using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Each instance works in its own temporary folder, so the tests never share a config file or its
/// backups; Dispose deletes the folder recursively.
/// </summary>
public class SettingsTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "settings-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string _path;
    private readonly McpServerEntry _entry;

    public SettingsTests()
    {
        Directory.CreateDirectory(_dir);
        // The config sits in a "client" subfolder that no test creates for Connect, so Connect has
        // to create the missing folder as well as the file.
        _path = Path.Combine(_dir, "client", "mcp.json");
        _entry = new McpServerEntry("test", "Test client", ConnectionMode.Automatic, _path, "mcpServers",
            null, null, "Connected", null, false, null, null);
    }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Backups are matched only by this prefix beside the config file, so any suffix counts.
    /// </summary>
    private string[] Backups() => Directory.GetFiles(Path.GetDirectoryName(_path), "mcp.json.belrator-backup-*");

    private JObject Read() => JObject.Parse(File.ReadAllText(_path));

    [Fact]
    public void BuildServerEntry_StartsTheAppInStdioMode()
    {
        var entry = McpClientRegistry.BuildServerEntry();

        // Outside a Squirrel install no launcher is placed, so the app itself is started with the mode argument.
        Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Belrator.exe"), (string)entry["command"]);
        // The argument array must hold exactly this one element.
        Assert.Equal(new JArray("mcp-stdio"), entry["args"]);
    }

    [Fact]
    public void Connect_CreatesAMissingFile()
    {
        var result = McpConfigManager.Connect(_entry);

        Assert.Equal(McpMessageKind.Success, result.GetMode());
        Assert.Equal("Connected", result.GetLabel());
        Assert.Null(result.GetTitle());
        // The stored entry must match a freshly built one in every property, not just its command.
        Assert.True(JToken.DeepEquals(McpClientRegistry.BuildServerEntry(), Read()["mcpServers"]["belrator"]));
        Assert.True(McpConfigManager.HasBelratorEntry(_entry));
        // A newly created file has nothing to back up.
        Assert.Empty(Backups());
    }

    [Fact]
    public void ConnectThenDisconnect_RestoresTheOtherServersAndKeepsBackups()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        File.WriteAllText(_path, "{ \"theme\": \"dark\", \"mcpServers\": { \"other\": { \"command\": \"x\" } } }");

        var connected = McpConfigManager.Connect(_entry);
        Assert.Equal(McpMessageKind.Success, connected.GetMode());
        // When an existing file is rewritten, the title carries the path of its backup.
        Assert.True(File.Exists(connected.GetTitle()));
        Assert.Equal("dark", (string)Read()["theme"]);
        Assert.Equal("x", (string)Read()["mcpServers"]["other"]["command"]);

        // The same entry again changes nothing.
        var again = McpConfigManager.Connect(_entry);
        // Unchanged is not a failure: IsNotDefaultMode still holds.
        Assert.Equal(McpMessageKind.Unchanged, again.GetMode());
        Assert.True(again.IsNotDefaultMode());

        var disconnected = McpConfigManager.Disconnect(_entry);
        Assert.Equal(McpMessageKind.Success, disconnected.GetMode());
        Assert.False(McpConfigManager.HasBelratorEntry(_entry));
        Assert.Null(Read()["mcpServers"]["belrator"]);
        Assert.Equal("x", (string)Read()["mcpServers"]["other"]["command"]);
        Assert.NotEmpty(Backups());
        // The temporary file used for the write must not outlive the operation.
        Assert.False(File.Exists(_path + ".belrator-tmp"));

        // Nothing left to remove: still a success, and the file is not rewritten.
        var written = File.GetLastWriteTimeUtc(_path);
        Assert.True(McpConfigManager.Disconnect(_entry).IsNotDefaultMode());
        Assert.Equal(written, File.GetLastWriteTimeUtc(_path));
    }

    /// <summary>
    /// The first case is truncated JSON; in the second, "mcpServers" is an array instead of an
    /// object.
    /// </summary>
    [Theory]
    [InlineData("{ \"mcpServers\": ")]
    [InlineData("{ \"mcpServers\": [] }")]
    public void Connect_LeavesAnUnusableFileAloneAndReportsAFailure(string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        File.WriteAllText(_path, text);

        var result = McpConfigManager.Connect(_entry);

        Assert.False(result.IsNotDefaultMode());
        Assert.False(string.IsNullOrEmpty(result.GetLabel()));
        // On failure the file is left exactly as it was, and no backup is made.
        Assert.Equal(text, File.ReadAllText(_path));
        Assert.Empty(Backups());
    }

    [Fact]
    public void Disconnect_WithoutAFileFails()
    {
        var result = McpConfigManager.Disconnect(_entry);

        Assert.False(result.IsNotDefaultMode());
        // A failed disconnect must not create the file.
        Assert.False(File.Exists(_path));
    }
}
