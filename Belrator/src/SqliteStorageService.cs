using System;
using System.Collections.Generic;
using System.IO;
using Ixvanix.Common.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Data.SQLite;

public sealed class SqliteStorageService : IRelationalDbStorageService
{
    private readonly ILogger<SqliteStorageService> logger;
    /// <summary>
    /// Null until Connect runs; every execute method assumes Connect has already been called.
    /// </summary>
    private SQLiteConnection connection;
    private readonly string dataDirectory;
    private readonly object syncRoot = new object();

    public SqliteStorageService(IConfiguration configuration, ILogger<SqliteStorageService> logger)
    {
        this.logger = logger;
        dataDirectory = configuration["DataDir"];
    }

    public void Connect()
    {
        // Connect can be called more than once; it does nothing after the first time.
        if (connection != null)
            return;
        connection = new SQLiteConnection("Data Source=" + Path.Combine(dataDirectory, "sqlite.db") + ";Version=3;New=True;Compress=True;");
        try
        {
            connection.Open();
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Connecting to sqlite");
            throw;
        }
    }

    public void ExecuteNonQuery(string sql, bool useTransaction = false)
    {
        try
        {
            // One shared connection, so writes are serialized on syncRoot.
            lock (syncRoot)
            {
                SQLiteTransaction transaction = null;
                if (useTransaction)
                    transaction = connection.BeginTransaction();
                using (transaction)
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                    if (transaction != null)
                        transaction.Commit();
                }
            }
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Executing non-query");
            throw;
        }
    }

    public void ExecuteNonQueryWithParameters(string sql, string[] parameterNames, List<object[]> rows)
    {
        try
        {
            lock (syncRoot)
            {
                SQLiteTransaction transaction = null;
                // All rows go into one transaction, so the batch commits together and an error
                // leaves nothing committed.
                transaction = connection.BeginTransaction();
                SQLiteCommand command = connection.CreateCommand();
                try
                {
                    command.CommandText = sql;
                    foreach (string name in parameterNames)
                        command.Parameters.AddWithValue(name, "");
                    foreach (object[] row in rows)
                    {
                        for (int i = 0; i < row.Length; i++)
                            command.Parameters[parameterNames[i]].Value = row[i];
                        command.ExecuteNonQuery();
                    }
                    if (transaction != null)
                        transaction.Commit();
                }
                finally
                {
                    if (command != null)
                        command.Dispose();
                    if (transaction != null)
                        transaction.Dispose();
                }
            }
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Executing non-query");
            throw;
        }
    }

    public IRelationalDbStorageReader ExecuteQuery(string sql)
    {
        try
        {
            // The query starts under the writes' lock on the shared connection; the command and
            // reader stay open until the returned reader is disposed.
            lock (syncRoot)
            {
                SQLiteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                return new SqliteStorageReader(command.ExecuteReader());
            }
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Executing non-query");
            throw;
        }
    }
}
