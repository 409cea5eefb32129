/*
 * Routes note vault queries and commands from MediatR to the note encryption service. Reads,
 * search, unlock and lock hand the call straight to that service. The three password commands
 * first await the service call and then push a notification through the trigger service, so
 * nothing is pushed if the service call throws. Whether the vault is locked is held in the
 * encryption service, not in this class.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixvanix.Common;
using Ixvanix.Models.Models.Misc;
using Ixvanix.Notes.Services;
using Ixvanix.Requests.Models.NoteEncryption;
using Ixvanix.Requests.Notifications.Encryption;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Ixvanix.Notes.Handlers
{
    /// <summary>
    /// One class implements nine handler interfaces, so it is resolved for each of these request
    /// types. Commands with no response type return Unit.
    /// </summary>
    public class NoteEncryptionRequestHandlers : BaseRequestHandler,
        IRequestHandler<IsVaultUnlockedQuery, bool>,
        IRequestHandler<GetNoteContentQuery, string>,
        IRequestHandler<SetNoteContentCommand>,
        IRequestHandler<SearchNotesQuery, List<NoteSearchResult>>,
        IRequestHandler<UnlockNotesCommand, bool>,
        IRequestHandler<LockNotesCommand>,
        IRequestHandler<SetEncryptionPasswordCommand>,
        IRequestHandler<ChangeEncryptionPasswordCommand>,
        IRequestHandler<RemoveEncryptionCommand>
    {
        private readonly INoteEncryptionService _noteEncryptionService;
        private readonly ITriggerService _triggerService;

        public NoteEncryptionRequestHandlers(INoteEncryptionService noteEncryptionService, ITriggerService triggerService, ILogger<NoteEncryptionRequestHandlers> logger) : base(logger)
        {
            _noteEncryptionService = noteEncryptionService;
            _triggerService = triggerService;
        }

        public Task<bool> Handle(IsVaultUnlockedQuery request, CancellationToken cancellationToken)
        {
            // IsUnlocked is read at once and wrapped in an already completed task.
            return Task.FromResult(_noteEncryptionService.IsUnlocked);
        }

        public Task<string> Handle(GetNoteContentQuery request, CancellationToken cancellationToken)
        {
            // The service task is returned without awaiting it, so any exception reaches the
            // caller through that task.
            return _noteEncryptionService.GetContent(request.NoteId);
        }

        public async Task<Unit> Handle(SetNoteContentCommand request, CancellationToken cancellationToken)
        {
            await _noteEncryptionService.SetContent(request.NoteId, request.Content);
            
            return Unit.Value;
        }

        public Task<List<NoteSearchResult>> Handle(SearchNotesQuery request, CancellationToken cancellationToken)
        {
            return _noteEncryptionService.SearchNotes(request.Query);
        }

        public Task<bool> Handle(UnlockNotesCommand request, CancellationToken cancellationToken)
        {
            // The bool from the service's Unlock is returned unchanged; this handler does no
            // password check of its own.
            return _noteEncryptionService.Unlock(request.Password);
        }

        public async Task<Unit> Handle(LockNotesCommand request, CancellationToken cancellationToken)
        {
            await _noteEncryptionService.Lock();

            return Unit.Value;
        }

        public async Task<Unit> Handle(SetEncryptionPasswordCommand request, CancellationToken cancellationToken)
        {
            await _noteEncryptionService.SetPassword(request.NewPassword, request.NewSalt, request.NewPasswordVerifier);
            
            // This runs only after SetPassword completes. The notification carries the new
            // password exactly as it came in the request.
            await _triggerService.Push<EncryptionPasswordSet>(new EncryptionPasswordSet
            {
                NewPassword = request.NewPassword
            });
            
            return Unit.Value;
        }

        public async Task<Unit> Handle(ChangeEncryptionPasswordCommand request, CancellationToken cancellationToken)
        {
            await _noteEncryptionService.ChangePassword(request.CurrentPassword, request.NewPassword, request.NewSalt, request.NewPasswordVerifier);
            
            // This is pushed only once ChangePassword completes, and it carries both the current
            // password and the new password from the request.
            await _triggerService.Push<EncryptionPasswordChanged>(new EncryptionPasswordChanged
            {
                OldPassword = request.CurrentPassword,
                NewPassword = request.NewPassword
            });
            
            return Unit.Value;
        }

        public async Task<Unit> Handle(RemoveEncryptionCommand request, CancellationToken cancellationToken)
        {
            await _noteEncryptionService.RemoveEncryption(request.CurrentPassword);
            
            // As with the other password commands, this is pushed only after RemoveEncryption
            // completes, and it carries the password the caller supplied.
            await _triggerService.Push<EncryptionRemoved>(new EncryptionRemoved
            {
                CurrentPassword = request.CurrentPassword
            });
            
            return Unit.Value;
        }
    }
}
