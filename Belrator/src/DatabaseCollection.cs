/*
 * Adapts a LiteDB collection to IDatabaseCollection<T>. Writes, deletes and id lookups go straight
 * to the typed collection, while FindAll reads the raw document collection and maps each document
 * itself.
 */
using System.Collections.Generic;
using Ixvanix.Common.Storage;
using LiteDB;

internal sealed class DatabaseCollection<T> : IDatabaseCollection<T> {
    private readonly ILiteCollection<T> collection;
    private readonly ILiteCollection<BsonDocument> documents;
    private readonly BsonMapper mapper;

    public DatabaseCollection(ILiteCollection<T> collection, ILiteCollection<BsonDocument> documents, BsonMapper mapper) {
        this.collection = collection;
        this.documents = documents;
        this.mapper = mapper;
    }

    public void Delete(string id) => collection.Delete(id);

    public System.Collections.Generic.List<T> FindAll() {
        var result = new System.Collections.Generic.List<T>();
        // Each document is converted with the supplied mapper, so the result follows that mapper's
        // rules, and an empty collection yields an empty list.
        foreach (var doc in documents.FindAll()) {
            var item = mapper.ToObject<T>(doc);
            result.Add(item);
        }
        return result;
    }

    public T? FindById(string id) => collection.FindById(id);

    /// <summary>
    /// Batch overloads pass the whole sequence to LiteDB in one call.
    /// </summary>
    public void Insert(IEnumerable<T> items) => collection.Insert(items);
    public void Upsert(IEnumerable<T> items) => collection.Upsert(items);
    public void Insert(T item) => collection.Insert(item);
    public void Update(T item) => collection.Update(item);
    public void Upsert(T item) => collection.Upsert(item);
}
