using System;
using System.Collections.Generic;
using System.IO;
using Ixvanix.Common;
using Ixvanix.Common.Storage;
using Ixvanix.Models.Models;
using LiteDB;

public sealed class StorageService : IStorageService
{
    private readonly string _dataDir;
    private readonly Dictionary<string, IDatabase> _databases;
    private readonly object _lock = new();

    public StorageService(IAppInfoService appInfo)
    {
        _dataDir = appInfo.DataDir;
        _databases = new Dictionary<string, IDatabase>();
        BsonMapper.Global.Entity<SettingsBase>().Id(x => x.Id, autoId: true);
    }

    public IDatabase GetDatabase(string databaseName = "user")
    {
        lock (_lock)
        {
            if (_databases.TryGetValue(databaseName, out var existing))
            {
                return existing;
            }

            // For example, the default name "user" maps to user.db directly under DataDir, and the
            // directory is created if it is missing.
            var dbPath = Path.Combine(_dataDir, $"{databaseName}.db");
            var dirPath = Path.GetDirectoryName(dbPath);
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath ?? throw new Exception("dirPath cannot be null"));
            }
            // Shared connection mode is used for the file.
            var connectionString = $"Filename={dbPath};Connection=shared";
            var database = new LiteDatabaseAdapter(new LiteDatabase(connectionString));
            _databases[databaseName] = database;
            return database;
        }
    }

    /// <summary>
    /// Deletes the file if it exists and removes the cache entry, so the next GetDatabase call for
    /// that name opens a fresh file.
    /// </summary>
    public void DropDatabase(string databaseName = "user")
    {
        lock (_lock)
        {
            var dbPath = Path.Combine(_dataDir, $"{databaseName}.db");

            if (File.Exists(dbPath))
            {
                File.Delete(dbPath);
            }

            if (_databases.ContainsKey(databaseName))
            {
                _databases.Remove(databaseName);
            }
        }
    }
}
