/*
 * MediatR notification carrying a note's Name and Id strings.
 */
using MediatR;

namespace Ixvanix.Requests.Notifications.Notes;

public class NoteDeleted : INotification
{
    public string Name { get; set; }
    public string Id { get; set; }
}
