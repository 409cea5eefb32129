/*
 * Persists cache entries to a JSON file in the configured data directory and restores them into
 * the cache service at startup. Both methods do their work synchronously, and each logs and
 * swallows any exception. The file name is fixed at construction from the assembly's product
 * version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Ixvanix.App.Services;
using Ixvanix.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

internal sealed class CacheFileLoader : ICacheLoader {
    private readonly ICacheService cacheService;
    private readonly string dataDir;
    private readonly ILogger<CacheFileLoader> logger;
    private readonly string cacheFileName;

    public CacheFileLoader(ICacheService cacheService, IConfiguration configuration, ILogger<CacheFileLoader> logger) {
        this.cacheService = cacheService;
        dataDir = configuration["DataDir"];
        this.logger = logger;
        // Computed once, so every save and load in this instance uses the same file.
        cacheFileName = GetCacheFileName();
    }

    // ─── Persistence ────────────────────────────────────────────

    public async Task Save() {
        try {
            var entries = cacheService.GetAllWithPrefixes(GetCachePrefixes());
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(entries)));
            // FileMode.Create truncates an existing file, so each save replaces the previous
            // contents entirely.
            using var file = new FileStream(Path.Combine(dataDir, cacheFileName), FileMode.Create);
            ms.WriteTo(file);
        } catch (Exception ex) {
            logger.LogError(ex, "Save cache");
        }
        await Task.CompletedTask;
    }

    public async Task Load() {
        if (File.Exists(Path.Combine(dataDir, cacheFileName))) {
            var prefixes = GetCachePrefixes();
            try {
                using (var file = new FileStream(Path.Combine(dataDir, cacheFileName), FileMode.Open))
                using (var reader = new StreamReader(file)) {
                    var entries = JsonConvert.DeserializeObject<List<KeyValuePair<string, object>>>(reader.ReadToEnd());
                    foreach (var entry in entries) {
                        // Entries are set in file order, and the first one matching no prefix ends
                        // the whole load, so later entries stay unset even if they match.
                        if (!prefixes.Any(prefix => entry.Key.StartsWith(prefix)))
                            return;
                        cacheService.Set(entry.Key, entry.Value);
                    }
                }
            } catch (Exception ex) {
                logger.LogError(ex, "Cache load");
            }
        }
        await Task.CompletedTask;
    }

    // ─── Helpers ────────────────────────────────────────────────

    private static string GetCacheFileName() {
        // The name embeds the product version, so a build with a different version reads and
        // writes a different file.
        var product = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
        return "cache." + product + ".dat";
    }

    private static string[] GetCachePrefixes() => [];
}
