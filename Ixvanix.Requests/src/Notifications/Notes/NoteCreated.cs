/*
 * MediatR notification carrying a note's id, name, optional category, created and updated
 * timestamps, and the Guid of its source dialog.
 */
using MediatR;
using System;

namespace Ixvanix.Requests.Notifications.Notes;

public class NoteCreated : INotification
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string? Category { get; set; }
    public DateTime Created { get; set; }
    public DateTime Updated { get; set; }
    public Guid SourceDialogId { get; set; }
}
