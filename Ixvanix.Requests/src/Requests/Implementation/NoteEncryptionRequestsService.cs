/*
 * Facade over the note-encryption requests: each method wraps its arguments in one matching
 * MediatR command or query and returns the Send task without awaiting it, so this class adds no
 * logic of its own. Queries yield a bool, a string or search results; commands yield nothing
 * except Unlock, which yields a bool. Salt and verifier strings arrive ready-made, and this class
 * derives none of them, so callers must prepare them before SetEncryptionPassword or
 * ChangeEncryptionPassword.
 */
using Ixvanix.Models.Models.Misc;
using Ixvanix.Requests.Models.NoteEncryption;
using MediatR;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixvanix.Requests.Requests.Implementation;

public class NoteEncryptionRequestsService(IMediator mediator) : RequestServiceBase(mediator), INoteEncryptionRequestsService
{
    public Task<bool> IsVaultUnlocked()
    {
        return Mediator.Send(new IsVaultUnlockedQuery());
    }

    public Task<string?> GetContent(string noteId)
    {
        return Mediator.Send(new GetNoteContentQuery
        {
            NoteId = noteId
        });
    }

    /// <summary>
    /// A null content is passed through as-is; no check is made here.
    /// </summary>
    public Task SetContent(string noteId, string? content)
    {
        return Mediator.Send(new SetNoteContentCommand
        {
            NoteId = noteId,
            Content = content
        });
    }

    public Task<List<NoteSearchResult>> SearchNotes(string query)
    {
        return Mediator.Send(new SearchNotesQuery
        {
            Query = query
        });
    }

    public Task<bool> Unlock(string password)
    {
        return Mediator.Send(new UnlockNotesCommand
        {
            Password = password
        });
    }

    public Task Lock()
    {
        return Mediator.Send(new LockNotesCommand());
    }

    /// <summary>
    /// Unlike ChangeEncryptionPassword, no current password is sent; only the new credentials
    /// travel with this command.
    /// </summary>
    public Task SetEncryptionPassword(string newPassword, string newSalt, string newPasswordVerifier)
    {
        return Mediator.Send(new SetEncryptionPasswordCommand
        {
            NewPassword = newPassword,
            NewSalt = newSalt,
            NewPasswordVerifier = newPasswordVerifier
        });
    }

    public Task ChangeEncryptionPassword(string currentPassword, string newPassword, string newSalt, string newPasswordVerifier)
    {
        return Mediator.Send(new ChangeEncryptionPasswordCommand
        {
            CurrentPassword = currentPassword,
            NewPassword = newPassword,
            NewSalt = newSalt,
            NewPasswordVerifier = newPasswordVerifier
        });
    }

    public Task RemoveEncryption(string currentPassword)
    {
        return Mediator.Send(new RemoveEncryptionCommand
        {
            CurrentPassword = currentPassword
        });
    }
}
