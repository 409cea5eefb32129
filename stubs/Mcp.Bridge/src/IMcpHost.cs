// Replacement of Mcp.Bridge's host contract: what the bridge needs to know about the app it serves.
using System;

namespace Mcp.Bridge
{
    public interface IMcpHost
    {
        /// <summary>Folder that holds the discovery file, the tools cache and the token.</summary>
        string DataDir { get; }

        string AppVersion { get; }

        string ServerName { get; }

        bool Enabled { get; }

        bool WriteEnabled { get; }

        bool AutomationEnabled { get; }

        void Log(string message, Exception ex = null);
    }
}
