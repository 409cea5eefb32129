/*
 * Implements the notes contract by turning each call into a MediatR request object and sending it
 * through the inherited mediator. MediatR hands that object to the handler registered for its
 * type, so the results come from there and not from this class. Export and ExportItems both send
 * ExportNotesCommand: Export fills only NoteIds and ExportItems fills only Items. Import works
 * from a file path; ImportItems works from items already loaded, for example by GetExportPreview.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixvanix.Models.Models;
using Ixvanix.Models.Models.Misc;
using Ixvanix.Requests.Models.Notes;
using MediatR;

namespace Ixvanix.Requests.Requests.Implementation;

public class NotesRequestsService : RequestServiceBase, INotesRequestsService
{
    public NotesRequestsService(IMediator mediator) : base(mediator)
    {
    }

    public Task<NoteItem> Create(string name, string category = null, Guid sourceDialogId = default)
    {
        return Mediator.Send(new CreateNoteRequest { Name = name, Category = category, SourceDialogId = sourceDialogId });
    }

    public Task Rename(string id, string name, string category = null)
    {
        return Mediator.Send(new RenameNoteCommand
        {
            Id = id,
            Name = name,
            Category = category
        });
    }

    public Task Delete(string id)
    {
        return Mediator.Send(new DeleteNoteCommand { Id = id });
    }

    public Task<List<NoteItem>> GetAll()
    {
        return Mediator.Send(new GetAllNotesRequests());
    }

    /// <summary>
    /// This awaits the send rather than returning its task. Any value the command yields is
    /// dropped, and the returned Task completes only after the handler finishes.
    /// </summary>
    public async Task Export(string filePath, string password, IList<string> noteIds = null)
    {
        await Mediator.Send(new ExportNotesCommand
        {
            FilePath = filePath,
            Password = password,
            NoteIds = noteIds
        });
    }

    public Task<List<NoteExportItem>> GetExportPreview(string filePath, string password)
    {
        return Mediator.Send(new GetExportPreviewQuery { FilePath = filePath, Password = password });
    }

    /// <summary>
    /// This uses the same command as Export but sets Items instead of NoteIds. The handler
    /// therefore receives explicit items, and NoteIds stays null.
    /// </summary>
    public async Task ExportItems(string filePath, string password, IList<NoteExportItem> items)
    {
        await Mediator.Send(new ExportNotesCommand
        {
            FilePath = filePath,
            Password = password,
            Items = items
        });
    }

    /// <summary>
    /// A null noteNames or category is passed through unchanged in the command.
    /// </summary>
    public Task<int> Import(string filePath, string password, IList<string> noteNames = null, string category = null)
    {
        return Mediator.Send(new ImportNotesCommand
        {
            FilePath = filePath,
            Password = password,
            NoteNames = noteNames,
            Category = category
        });
    }

    public Task<List<NoteItem>> ImportItems(IList<NoteExportItem> items, string category = null)
    {
        return Mediator.Send(new ImportNoteItemsCommand
        {
            Items = items,
            Category = category
        });
    }

    public Task<bool> IsExportEncrypted(string filePath)
    {
        return Mediator.Send(new IsExportEncryptedQuery { FilePath = filePath });
    }

    public Task ToggleStar(string id)
    {
        // The id goes through the command's constructor here instead of an object initializer.
        return Mediator.Send(new ToggleNoteStarCommand(id));
    }
}
