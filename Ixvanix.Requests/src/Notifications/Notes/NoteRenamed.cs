/*
 * MediatR notification carrying a note Id, a Name and an optional Category.
 */
using MediatR;

namespace Ixvanix.Requests.Notifications.Notes;

public class NoteRenamed : INotification
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string? Category { get; set; }
}
