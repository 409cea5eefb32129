/*
 * Builds the list of MCP clients the connect dialog offers, and the server entry each one is
 * given. BuildServerEntry produces a command/args object, and both the Snippet of every client and
 * the terminal registration command use the same two McpServerEntry checks. So they always name
 * the same executable, and they add the mode argument only when that executable is not the
 * dedicated launcher. GetClients builds six entries: four whose config files are written
 * automatically, one registered by a terminal command, and a manual fallback that shows only steps
 * and a snippet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

/// <summary>
/// The MCP clients the connect dialog knows, and the server entry written into their configs.
/// </summary>
internal static class McpClientRegistry
{
    /// <summary>
    /// The Belrator server as MCP clients take it: the executable and its arguments.
    /// </summary>
    public static JObject BuildServerEntry()
    {
        // The args array stays empty for the launcher; for the app's own executable it carries the
        // mode word that McpLauncher.IsMcpStdioRequested looks for.
        var args = new JArray();
        if (!McpServerEntry.IsMcpToolExecutable())
        {
            args.Add("mcp-stdio");
        }
        return new JObject
        {
            ["command"] = McpServerEntry.ResolveExecutablePath(),
            ["args"] = args
        };
    }

    public static IReadOnlyList<McpServerEntry> GetClients()
    {
        // Roaming application data and the user profile are the two roots that every client path
        // below is built from.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var exe = McpServerEntry.ResolveExecutablePath();
        // The leading space lets the suffix go straight after the quoted executable; with the
        // launcher, the command simply ends at the closing quote.
        var stdio = McpServerEntry.IsMcpToolExecutable() ? string.Empty : " mcp-stdio";

        // Only the first entry is marked recommended.
        return new List<McpServerEntry>
        {
            Automatic("claude-desktop", "Claude Desktop", Path.Combine(appData, "Claude", "claude_desktop_config.json"), "mcpServers",
                "https://claude.ai/download", Path.Combine(appData, "Claude"), true),
            new McpServerEntry("claude-code", "Claude Code", ConnectionMode.Command, null, null,
                "https://docs.anthropic.com/en/docs/claude-code", "claude", null, Path.Combine(home, ".claude"), false,
                "claude mcp add --scope user belrator -- \"" + exe + "\"" + stdio,
                new[] { "Open a terminal.", "Run the command below.", "Start a new Claude Code session." }),
            Automatic("cursor", "Cursor", Path.Combine(home, ".cursor", "mcp.json"), "mcpServers",
                "https://cursor.com", Path.Combine(home, ".cursor"), false),
            Automatic("vscode", "Visual Studio Code", Path.Combine(appData, "Code", "User", "mcp.json"), "servers",
                "https://code.visualstudio.com", Path.Combine(appData, "Code"), false),
            Automatic("windsurf", "Windsurf", Path.Combine(home, ".codeium", "windsurf", "mcp_config.json"), "mcpServers",
                "https://windsurf.com", Path.Combine(home, ".codeium", "windsurf"), false),
            new McpServerEntry("other", "Other assistant", ConnectionMode.Manual, null, "mcpServers",
                null, null, null, null, false, null,
                new[] { "Open your assistant's MCP server settings.", "Add a local (stdio) server with the configuration below.", "Restart the assistant." }),
        };
    }

    private static McpServerEntry Automatic(string name, string displayName, string configPath, string serversKey,
        string homeUrl, string installFolder, bool isRecommended)
    {
        // Automatic entries have no executable and no command; their connected message and their
        // three steps are filled in from the display name, config path and servers key.
        return new McpServerEntry(name, displayName, ConnectionMode.Automatic, configPath, serversKey, homeUrl, null,
            "Connected to " + displayName + ". Restart " + displayName + " to load Belrator.", installFolder, isRecommended, null,
            new[] { "Open " + configPath + ".", "Add the configuration below under \"" + serversKey + "\".", "Save the file and restart " + displayName + "." });
    }
}
