/*
 * Declares password-protected file export and import of notes, either from whole files or from
 * item lists, plus a synchronous check of whether a file is encrypted.
 */
using Ixvanix.Models.Models.Misc;
using Ixvanix.Models.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixvanix.Notes.Services
{
    public interface INoteImportExportService
    {
        /// <summary>
        /// Leaving noteIds null calls the export without any id list.
        /// </summary>
        Task Export(string filePath, string password, IList<string> noteIds = null);

        Task ExportItems(string filePath, string password, IList<NoteExportItem> items);

        Task<List<NoteExportItem>> GetExportPreview(string filePath, string password);

        Task<int> Import(string filePath, string password, IList<string> noteNames = null, string category = null);

        Task<List<NoteItem>> ImportItems(IList<NoteExportItem> items, string category = null);

        bool IsEncrypted(string filePath);
    }
}
