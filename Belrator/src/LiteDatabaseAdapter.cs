using System;
using System.Linq.Expressions;
using Ixvanix.Common.Storage;
using LiteDB;

/// <summary>
/// The IDatabase over one LiteDatabase; collections come as DatabaseCollection with the typed
/// collection, the raw documents of the same name and the database's mapper.
/// </summary>
internal sealed class LiteDatabaseAdapter : IDatabase
{
    private readonly LiteDatabase _database;

    public LiteDatabaseAdapter(LiteDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Without a name the collection is named after the type, as LiteDB names it.
    /// </summary>
    public IDatabaseCollection<T> GetCollection<T>(string name = null!)
    {
        name ??= _database.Mapper.ResolveCollectionName(typeof(T));
        return new DatabaseCollection<T>(_database.GetCollection<T>(name), _database.GetCollection(name), _database.Mapper);
    }

    public void DropCollection(string name)
    {
        _database.DropCollection(name);
    }

    public void ConfigureEntityId<T, TKey>(Expression<Func<T, TKey>> member)
    {
        _database.Mapper.Entity<T>().Id(member, false);
    }

    public void Dispose()
    {
        _database.Dispose();
    }
}
