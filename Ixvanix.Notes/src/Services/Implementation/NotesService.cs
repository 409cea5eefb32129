/*
 * Applies each note change to IStorageService and then awaits the matching ITriggerService event,
 * so listeners are notified only after storage has been updated. Mutating methods first load the
 * note by id, change it, and write it back.
 */
using Ixvanix.Notes.Extensions;
using Ixvanix.Notes.Services;
using Ixvanix.Common.Storage;
using Ixvanix.Models.Models.Misc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixvanix.Common;

namespace Ixvanix.Notes.Services.Implementation
{
    public class NotesService : INotesService
    {
        readonly IStorageService _storageService;
        readonly ITriggerService TriggerService;

        public NotesService(IStorageService storageService, ITriggerService triggerService)
        {
            _storageService = storageService;
            TriggerService = triggerService;
        }

        public Task<List<NoteItem>> GetAllNotes()
        {
            // Storage returns the list synchronously, so it is wrapped in a completed task rather
            // than awaited.
            return Task.FromResult<List<NoteItem>>(_storageService.GetNotes());
        }

        public async Task<NoteItem> CreateNew(string name, string category = null, Guid sourceDialogId = new Guid())
        {
            // Created and Updated come from two separate DateTime.Now reads, and a new note always
            // starts with empty content under a fresh Guid id.
            var note = new NoteItem
            {
                Id = Guid.NewGuid().ToString(),
                Created = DateTime.Now,
                Updated = DateTime.Now,
                Name = name,
                Category = category,
                Content = string.Empty,
            };
            _storageService.AddNote(note);
            // The event also receives sourceDialogId, which defaults to an empty Guid when not
            // passed.
            await TriggerService.SendNoteCreated(note, sourceDialogId);
            return note;
        }

        public async Task Rename(string id, string name, string category = null)
        {
            var note = _storageService.GetNote(id);
            note.Name = name;
            // Category is overwritten even when omitted, so a rename without a category stores
            // null.
            note.Category = category;
            _storageService.UpdateNote(note);
            await TriggerService.SendNoteRenamed(id, name, category);
        }

        public async Task Delete(string id)
        {
            // The note is read before removal because its name goes into the deleted event;
            // afterwards storage no longer has it.
            var note = _storageService.GetNote(id);
            _storageService.RemoveNote(id);
            await TriggerService.SendNoteDeleted(id, note.Name);
        }

        public async Task ToggleStar(string id)
        {
            var note = _storageService.GetNote(id);
            // The event receives the flipped value, so a note that was unstarred is reported with
            // true.
            note.IsStarred = !note.IsStarred;
            _storageService.UpdateNote(note);
            await TriggerService.SendNoteStarToggled(id, note.IsStarred);
        }
    }
}
