using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// One MCP client the connect dialog offers: where its config lives and how Belrator is added to it.
/// </summary>
internal sealed class McpServerEntry
{
    private readonly string _name;
    private readonly ConnectionMode _mode;
    private readonly string _configPath;
    private readonly string _serversKey;
    private readonly string _homeUrl;
    private readonly string _executable;
    private readonly string _connectedMessage;
    private readonly string _installFolder;

    public McpServerEntry(string name, string displayName, ConnectionMode mode, string configPath, string serversKey,
        string homeUrl, string executable, string connectedMessage, string installFolder, bool isRecommended,
        string command, IEnumerable<string> steps)
    {
        _name = name;
        DisplayName = displayName;
        _mode = mode;
        _configPath = configPath;
        _serversKey = serversKey;
        _homeUrl = homeUrl;
        _executable = executable;
        _connectedMessage = connectedMessage;
        _installFolder = installFolder;
        IsRecommended = isRecommended;
        Command = command;
        Steps = new List<string>(steps ?? new string[0]);
    }

    public string DisplayName { get; }
    public bool IsRecommended { get; }
    /// <summary>The command a Command client runs to register the server; null for the others.</summary>
    public string Command { get; }
    public IReadOnlyList<string> Steps { get; }

    /// <summary>The configuration to paste by hand: the server under the client's servers key.</summary>
    public string Snippet => new Newtonsoft.Json.Linq.JObject
    {
        [_serversKey ?? "mcpServers"] = new Newtonsoft.Json.Linq.JObject { ["belrator"] = McpClientRegistry.BuildServerEntry() }
    }.ToString(Newtonsoft.Json.Formatting.Indented);

    /// <summary>The client's id.</summary>
    public string GetName() => _name;

    public ConnectionMode GetTransport() => _mode;

    /// <summary>The client's MCP config file, or null when Belrator does not write it.</summary>
    public string GetEndpoint() => _configPath;

    /// <summary>The JSON key the config file keeps its servers under.</summary>
    public string GetServersKey() => _serversKey;

    /// <summary>The client's home page.</summary>
    public string GetVersion() => _homeUrl;

    /// <summary>The client's executable, as looked up on PATH.</summary>
    public string GetFolder() => _executable;

    /// <summary>The message shown once Belrator was written into the client's config.</summary>
    public string GetLink() => _connectedMessage;

    /// <summary>Whether the client's own folder exists on this machine.</summary>
    public bool IsInstalled() => !string.IsNullOrEmpty(_installFolder) && Directory.Exists(_installFolder);

    /// <summary>
    /// The executable an MCP client starts: the launcher placed in the package root, else the
    /// app's own executable.
    /// </summary>
    public static string ResolveExecutablePath()
    {
        return McpLauncher2.FindLauncher() ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Belrator.exe");
    }

    /// <summary>True when the resolved executable is the MCP launcher, which needs no mode argument.</summary>
    public static bool IsMcpToolExecutable()
    {
        return string.Equals(Path.GetFileName(ResolveExecutablePath()), "belrator-mcp.exe", StringComparison.OrdinalIgnoreCase);
    }
}
