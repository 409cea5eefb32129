/*
 * MediatR notification naming a note id and the Guid of a sender dialog.
 */
using MediatR;
using System;

namespace Ixvanix.Requests.Notifications.Notes;

public class NoteContentUpdated : INotification
{
    public string NoteId { get; set; }
    public Guid SenderDialogId { get; set; }
}
