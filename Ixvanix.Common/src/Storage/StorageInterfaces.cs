/*
 * Storage contracts: named databases from IStorageService, typed collections inside them, and
 * per-entity id configuration used by FindById, Delete and Upsert.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Ixvanix.Common.Storage
{
    /// <summary>
    /// Settings and notes live in the "main" database, so that is the default.
    /// </summary>
    public interface IStorageService
    {
        /// <summary>
        /// Calling with no argument opens the "main" database, the same name DatabaseType.NotesData
        /// uses.
        /// </summary>
        IDatabase GetDatabase(string path = "main");
        void DropDatabase(string path = "main");
    }

    public interface IDatabase : IDisposable
    {
        IDatabaseCollection<T> GetCollection<T>(string name = null!);
        void DropCollection(string name);
        /// <summary>
        /// Tells the database which member is an entity's id, e.g. a NoteItem's id at startup, so
        /// id-based operations know which member to use.
        /// </summary>
        void ConfigureEntityId<T, TKey>(Expression<Func<T, TKey>> idSelector);
    }

    public interface IDatabaseCollection<T>
    {
        void Delete(string id);
        List<T> FindAll();
        /// <summary>
        /// Annotated as possibly absent, so callers such as the settings lookup handle a missing
        /// id.
        /// </summary>
        T? FindById(string id);
        void Insert(IEnumerable<T> items);
        void Upsert(IEnumerable<T> items);
        void Insert(T item);
        void Update(T item);
        void Upsert(T item);
    }

    public interface IRelationalDbStorageService
    {
        void Connect();
    }

    public interface IRelationalDbStorageReader
    {
    }
}
