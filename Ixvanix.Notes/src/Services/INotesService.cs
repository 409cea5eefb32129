/*
 * Declares listing, creating, renaming, deleting and starring notes addressed by string id.
 */
using Ixvanix.Models.Models.Misc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixvanix.Notes.Services
{
    public interface INotesService
    {
        Task<List<NoteItem>> GetAllNotes();

        Task<NoteItem> CreateNew(string name, string category = null, Guid sourceDialogId = new Guid());

        /// <summary>
        /// Category is optional here, so callers that omit it pass null.
        /// </summary>
        Task Rename(string id, string name, string category = null);

        Task Delete(string id);

        Task ToggleStar(string id);
    }
}
