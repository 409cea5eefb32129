using System.Collections.Generic;
using Ixvanix.Common.Storage;
using LiteDB;

internal sealed class DatabaseCollection<T> : IDatabaseCollection<T> {
    private readonly ILiteCollection<T> collection;
    private readonly ILiteCollection<BsonDocument> documents;
    private readonly BsonMapper mapper;

    public DatabaseCollection(ILiteCollection<T> e, ILiteCollection<BsonDocument> @as, BsonMapper by) {
        collection = e;
        documents = @as;
        mapper = by;
    }

    public void Delete(string e) => collection.Delete(e);

    /// <summary>
    /// Reads raw documents and maps each with the given mapper rather than the typed collection's
    /// own mapping; an empty collection gives an empty list.
    /// </summary>
    public System.Collections.Generic.List<T> FindAll() {
        var result = new System.Collections.Generic.List<T>();
        foreach (var doc in documents.FindAll()) {
            var item = mapper.ToObject<T>(doc);
            result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// Returns default when no document has that id.
    /// </summary>
    public T? FindById(string e) => collection.FindById(e);

    public void Insert(IEnumerable<T> e) => collection.Insert(e);
    public void Upsert(IEnumerable<T> e) => collection.Upsert(e);
    public void Insert(T e) => collection.Insert(e);
    public void Update(T e) => collection.Update(e);
    public void Upsert(T e) => collection.Upsert(e);
}
