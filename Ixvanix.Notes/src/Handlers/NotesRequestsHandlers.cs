/*
 * Routes each notes request arriving through MediatR to one of two services: listing, creating,
 * renaming, deleting and starring notes go to INotesService, while export, export preview, import,
 * the encryption check and item import go to INoteImportExportService. Every Handle overload
 * passes the request fields straight through and returns the service's task, so results and errors
 * come from the services unchanged. Commands with no result await their service call and then
 * return Unit.Value.
 */
using Ixvanix.Common;
using Ixvanix.Models.Models.Misc;
using Ixvanix.Models.Models;
using Ixvanix.Notes.Services;
using Ixvanix.Requests.Models.Notes;
using MediatR;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvanix.Notes.Handlers
{
    /// <summary>
    /// One class implements all ten handler interfaces, so each request type resolves to the Handle
    /// overload whose parameter type matches it; adding a request here needs both the interface and
    /// the matching overload.
    /// </summary>
    public class NotesRequestsHandlers : BaseRequestHandler,
        IRequestHandler<GetAllNotesRequests, List<NoteItem>>,
        IRequestHandler<CreateNoteRequest, NoteItem>,
        IRequestHandler<RenameNoteCommand>,
        IRequestHandler<DeleteNoteCommand>,
        IRequestHandler<ToggleNoteStarCommand>,
        IRequestHandler<ExportNotesCommand>,
        IRequestHandler<GetExportPreviewQuery, List<NoteExportItem>>,
        IRequestHandler<ImportNotesCommand, int>,
        IRequestHandler<IsExportEncryptedQuery, bool>,
        IRequestHandler<ImportNoteItemsCommand, List<NoteItem>>
    {
        private readonly INotesService _notesService;
        private readonly INoteImportExportService _importExportService;

        public NotesRequestsHandlers(
            INotesService notesService,
            INoteImportExportService importExportService,
            ILogger<NotesRequestsHandlers> logger) : base(logger)
        {
            _notesService = notesService;
            _importExportService = importExportService;
        }

        public Task<List<NoteItem>> Handle(GetAllNotesRequests request, CancellationToken cancellationToken)
        {
            return _notesService.GetAllNotes();
        }

        public Task<NoteItem> Handle(CreateNoteRequest request, CancellationToken cancellationToken)
        {
            return _notesService.CreateNew(request.Name, request.Category, request.SourceDialogId);
        }

        /// <summary>
        /// Awaiting before returning Unit.Value lets a failed delete fault the returned task
        /// instead of reporting success.
        /// </summary>
        public async Task<Unit> Handle(DeleteNoteCommand request, CancellationToken cancellationToken)
        {
            await _notesService.Delete(request.Id);
            return Unit.Value;
        }

        public async Task<Unit> Handle(RenameNoteCommand request, CancellationToken cancellationToken)
        {
            await _notesService.Rename(request.Id, request.Name, request.Category);
            return Unit.Value;
        }

        public async Task<Unit> Handle(ToggleNoteStarCommand request, CancellationToken cancellationToken)
        {
            await _notesService.ToggleStar(request.Id);
            return Unit.Value;
        }

        /// <summary>
        /// Items wins whenever it is non-null, even when empty; NoteIds is used only when Items is
        /// null, and FilePath and Password go to either path alike.
        /// </summary>
        public async Task<Unit> Handle(ExportNotesCommand request, CancellationToken cancellationToken)
        {
            if (request.Items != null)
            {
                await _importExportService.ExportItems(request.FilePath, request.Password, request.Items);
            }
            else
            {
                await _importExportService.Export(request.FilePath, request.Password, request.NoteIds);
            }
            return Unit.Value;
        }

        public Task<List<NoteExportItem>> Handle(GetExportPreviewQuery request, CancellationToken cancellationToken)
        {
            return _importExportService.GetExportPreview(request.FilePath, request.Password);
        }

        public Task<int> Handle(ImportNotesCommand request, CancellationToken cancellationToken)
        {
            return _importExportService.Import(request.FilePath, request.Password, request.NoteNames, request.Category);
        }

        public Task<bool> Handle(IsExportEncryptedQuery request, CancellationToken cancellationToken)
        {
            // IsEncrypted runs synchronously, so any exception it throws escapes Handle directly
            // instead of arriving as a faulted task.
            return Task.FromResult(_importExportService.IsEncrypted(request.FilePath));
        }

        public Task<List<NoteItem>> Handle(ImportNoteItemsCommand request, CancellationToken cancellationToken)
        {
            return _importExportService.ImportItems(request.Items, request.Category);
        }
    }
}
