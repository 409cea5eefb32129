using Ixvanix.Common.Storage;
using Ixvanix.Models.Models.Misc;
using Ixvanix.Requests.Requests;
using Ixvanix.Common.DI;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Ixvanix.Notes.Extensions
{
    /// <summary>
    /// Note-specific wrappers over generic storage, keyed by the note's string Id.
    /// </summary>
    public static class StorageExtensions
    {
        public static List<NoteItem> GetNotes(this IStorageService storageService)
        {
            return storageService.Select<NoteItem>().ToList();
        }

        public static NoteItem GetNote(this IStorageService storageService, string id)
        {
            return storageService.Select<NoteItem>(id);
        }

        public static void AddNote(this IStorageService storageService, NoteItem note)
        {
            storageService.Insert(note);
        }

        public static void AddNotes(this IStorageService storageService, List<NoteItem> notes)
        {
            // Inserts one note at a time; an exception partway leaves the earlier notes stored.
            foreach (var note in notes)
                storageService.AddNote(note);
        }

        /// <summary>
        /// Replaces the whole note set. Everything is deleted first, so an empty list leaves no
        /// notes, and a failed insert leaves only some.
        /// </summary>
        public static void SaveNotes(this IStorageService storageService, List<NoteItem> notes)
        {
            storageService.DeleteAll<NoteItem>();
            storageService.AddNotes(notes);
        }

        public static void UpdateNote(this IStorageService storageService, NoteItem note)
        {
            storageService.Update(note);
        }

        public static void RemoveNote(this IStorageService storageService, string id)
        {
            storageService.Delete<NoteItem>(id);
        }

        public static void RemoveAllNotes(this IStorageService storageService)
        {
            storageService.DeleteAll<NoteItem>();
        }
    }
}
