/*
 * Extension methods on the storage service give callers note-level persistence. Each call looks up
 * the NoteItem collection of the NotesData database afresh and forwards a single insert, update,
 * delete, find-by-id or find-all to it.
 */
using Ixvanix.Common.Storage;
using Ixvanix.Models.Enums;
using Ixvanix.Models.Models.Misc;
using System.Collections.Generic;

namespace Ixvanix.Notes.Extensions
{
    public static class StorageExtensions
    {
        /// <summary>
        /// Private, so the database type and element type are chosen in one place; the collection
        /// is resolved again on every call rather than cached.
        /// </summary>
        private static IDatabaseCollection<NoteItem> GetCollection(this IStorageService storageService)
        {
            return storageService.GetDatabase(DatabaseType.NotesData).GetCollection<NoteItem>();
        }

        public static void RemoveNote(this IStorageService storageService, string id)
        {
            storageService
                .GetCollection()
                .Delete(id);
        }

        public static void UpdateNote(this IStorageService storageService, NoteItem item)
        {
            storageService
                .GetCollection()
                .Update(item);
        }

        public static NoteItem GetNote(this IStorageService storageService, string id)
        {
            return storageService
                .GetCollection()
                .FindById(id);
        }

        public static void AddNote(this IStorageService storageService, NoteItem item)
        {
            storageService
                .GetCollection()
                .Insert(item);
        }

        /// <summary>
        /// Returns the whole collection as a list, with no filtering or ordering applied here.
        /// </summary>
        public static List<NoteItem> GetNotes(this IStorageService storageService)
        {
            return storageService
                .GetCollection()
                .FindAll();
        }
    }
}
