// Replacement of Mcp.Bridge's discovery: the discovery file and tools cache in the host's data
// folder, and the access token (kept in the data folder across runs, rotated on request).
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mcp.Bridge
{
    public sealed class BridgeDiscovery
    {
        private const string DiscoveryFileName = "mcp-discovery.json";
        private const string ToolsCacheFileName = "mcp-tools.json";
        private const string TokenFileName = "mcp-token";

        private readonly IMcpHost _host;
        private readonly object _sync = new object();
        private string _token;

        public BridgeDiscovery(IMcpHost host)
        {
            _host = host;
        }

        public string DiscoveryFilePath => Path.Combine(_host.DataDir, DiscoveryFileName);

        public string ToolsCachePath => Path.Combine(_host.DataDir, ToolsCacheFileName);

        private string TokenFilePath => Path.Combine(_host.DataDir, TokenFileName);

        /// <summary>The token a request must carry; read from the data folder, or made and saved there.</summary>
        public string Token
        {
            get
            {
                lock (_sync)
                {
                    if (_token == null)
                    {
                        var path = TokenFilePath;
                        var stored = File.Exists(path) ? File.ReadAllText(path).Trim() : null;
                        _token = string.IsNullOrEmpty(stored) ? SaveNewToken() : stored;
                    }
                    return _token;
                }
            }
        }

        public void RotateToken()
        {
            lock (_sync)
            {
                _token = SaveNewToken();
            }
        }

        public bool IsAuthorized(string token)
        {
            var expected = Token;
            if (string.IsNullOrEmpty(token) || token.Length != expected.Length) return false;
            var difference = 0;
            for (var i = 0; i < expected.Length; i++)
                difference |= expected[i] ^ token[i];
            return difference == 0;
        }

        public void WriteDiscoveryFile(int port, string url, string handlerId, JObject extra)
        {
            var discovery = new JObject
            {
                ["port"] = port,
                ["url"] = url,
                ["handlerId"] = handlerId,
                ["token"] = Token,
                ["pid"] = Process.GetCurrentProcess().Id,
                ["serverName"] = _host.ServerName,
                ["appVersion"] = _host.AppVersion,
                ["written"] = DateTime.UtcNow
            };
            if (extra != null)
                foreach (var property in extra.Properties())
                    discovery[property.Name] = property.Value;
            WriteAtomically(DiscoveryFilePath, discovery.ToString(Formatting.Indented));
        }

        public void WriteToolsCache(IMcpToolSet toolSet)
        {
            var cache = new JObject
            {
                ["serverName"] = _host.ServerName,
                ["appVersion"] = _host.AppVersion,
                ["tools"] = toolSet.GetToolDefinitions()
            };
            WriteAtomically(ToolsCachePath, cache.ToString(Formatting.Indented));
        }

        public void DeleteDiscoveryFile()
        {
            var path = DiscoveryFilePath;
            if (File.Exists(path))
                File.Delete(path);
        }

        private string SaveNewToken()
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            var token = new StringBuilder(64);
            foreach (var b in bytes)
                token.Append(b.ToString("x2"));
            WriteAtomically(TokenFilePath, token.ToString());
            return token.ToString();
        }

        // Written beside the target and moved over it, so a reader never sees half a file.
        private static void WriteAtomically(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + ".tmp";
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            if (File.Exists(path))
                File.Delete(path);
            File.Move(temp, path);
        }
    }
}
