/*
 * Contract for managing notes: creating, renaming, deleting, listing and starring them. It also
 * writes notes to an export file with a password, previews the items in such a file, imports from
 * a file or from previewed items, and checks whether a file is encrypted.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixvanix.Models.Models;
using Ixvanix.Models.Models.Misc;

namespace Ixvanix.Requests.Requests
{
    public interface INotesRequestsService
    {
        /// <summary>
        /// Category and sourceDialogId are optional; an omitted sourceDialogId arrives as
        /// Guid.Empty.
        /// </summary>
        Task<NoteItem> Create(string name, string category = null, Guid sourceDialogId = default);

        Task Rename(string id, string name, string category = null);

        Task Delete(string id);

        Task<List<NoteItem>> GetAll();

        Task Export(string filePath, string password, IList<string> noteIds = null);

        Task<List<NoteExportItem>> GetExportPreview(string filePath, string password);

        Task ExportItems(string filePath, string password, IList<NoteExportItem> items);

        Task<int> Import(string filePath, string password, IList<string> noteNames = null, string category = null);

        Task<List<NoteItem>> ImportItems(IList<NoteExportItem> items, string category = null);

        Task<bool> IsExportEncrypted(string filePath);

        Task ToggleStar(string id);
    }
}
