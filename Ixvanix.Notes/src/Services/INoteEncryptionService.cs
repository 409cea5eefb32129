/*
 * Declares password-gated access to note content: IsUnlocked reports the state set by Unlock and
 * Lock, and content is read, written and searched by note id.
 */
using Ixvanix.Models.Models;
using Ixvanix.Models.Models.Misc;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixvanix.Notes.Services
{
    public interface INoteEncryptionService
    {
        bool IsUnlocked { get; }

        Task<bool> Unlock(string password);
        Task Lock();

        Task<string> GetContent(string noteId);
        Task SetContent(string noteId, string content);
        Task<List<NoteSearchResult>> SearchNotes(string query);

        /// <summary>
        /// Both setting and changing a password take the new salt and verifier from the caller
        /// alongside the password itself.
        /// </summary>
        Task SetPassword(string newPassword, string newSalt, string newPasswordVerifier);
        Task ChangePassword(
            string currentPassword,
            string newPassword,
            string newSalt,
            string newPasswordVerifier
        );
        Task RemoveEncryption(string currentPassword);
    }
}
