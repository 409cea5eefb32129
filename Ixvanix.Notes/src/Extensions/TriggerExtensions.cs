/*
 * Helpers that turn note changes into notification objects and push them through the trigger
 * service. Each helper awaits its push, so the returned task completes only after the push does.
 * Each helper copies just the fields its notification carries.
 */
using Ixvanix.Common;
using Ixvanix.Requests.Notifications.Notes;
using System;
using System.Threading.Tasks;
using Ixvanix.Models.Models.Misc;

namespace Ixvanix.Notes.Extensions
{
    public static class TriggerExtensions
    {
        /// <summary>
        /// The default argument new Guid() is Guid.Empty, which is what gets pushed when the caller
        /// names no source dialog; the other fields are copied from the note at the time of the
        /// call.
        /// </summary>
        public static async Task SendNoteCreated(this ITriggerService triggerService, NoteItem note, Guid sourceDialogId = new Guid())
        {
            await triggerService.Push(new NoteCreated
            {
                Id = note.Id,
                Name = note.Name,
                Category = note.Category,
                Created = note.Created,
                Updated = note.Updated,
                SourceDialogId = sourceDialogId
            });
        }

        public static async Task SendNoteDeleted(this ITriggerService triggerService, string id, string name)
        {
            await triggerService.Push(new NoteDeleted
            {
                Name = name,
                Id = id
            });
        }

        /// <summary>
        /// The renamed notification carries the category along with the new name, so both are sent
        /// together.
        /// </summary>
        public static async Task SendNoteRenamed(this ITriggerService triggerService, string id, string name, string category)
        {
            await triggerService.Push(new NoteRenamed
            {
                Id = id,
                Name = name,
                Category = category
            });
        }

        public static async Task SendNoteStarToggled(this ITriggerService triggerService, string id, bool isStarred)
        {
            await triggerService.Push(new NoteStarToggled
            {
                Id = id,
                IsStarred = isStarred
            });
        }
    }
}
