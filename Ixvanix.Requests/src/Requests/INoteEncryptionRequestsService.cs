/*
 * Contract for an encrypted note vault. It checks, unlocks and relocks the vault state; reads,
 * writes and searches note content by note id; and sets, changes or removes the encryption
 * password.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixvanix.Models.Models.Misc;

namespace Ixvanix.Requests.Requests;

public interface INoteEncryptionRequestsService
{
    Task<bool> IsVaultUnlocked();
    Task<string> GetContent(string noteId);
    Task SetContent(string noteId, string content);
    Task<List<NoteSearchResult>> SearchNotes(string query);
    Task<bool> Unlock(string password);
    Task Lock();
    Task SetEncryptionPassword(string newPassword, string newSalt, string newPasswordVerifier);

    /// <summary>
    /// Unlike SetEncryptionPassword, this also takes the current password alongside the new
    /// password, salt and verifier.
    /// </summary>
    Task ChangeEncryptionPassword(string currentPassword, string newPassword, string newSalt,
        string newPasswordVerifier);

    Task RemoveEncryption(string currentPassword);
}
