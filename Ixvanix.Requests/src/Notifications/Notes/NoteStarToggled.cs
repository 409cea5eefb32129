/*
 * MediatR notification carrying a note Id and an IsStarred flag.
 */
using MediatR;

namespace Ixvanix.Requests.Notifications.Notes;

public class NoteStarToggled : INotification
{
    public string Id { get; set; }
    public bool IsStarred { get; set; }
}
