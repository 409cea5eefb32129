using Ixvanix.Common;
using Ixvanix.Models.Models.Misc;
using Ixvanix.Requests.Requests;
using Autofac;
using System;
using System.Threading.Tasks;

namespace Ixvanix.Notes.Extensions
{
    /// <summary>
    /// Wraps each note change in its request type and awaits its dispatch, so callers finish only
    /// after the trigger has been sent.
    /// </summary>
    public static class TriggerExtensions
    {
        public static async Task SendNoteCreated(this ITriggerService triggerService, NoteItem note, Guid sourceDialogId = new Guid()){
            await triggerService.SendTrigger(new OnNoteCreatedRequest{ newNote = note, SourceDialog = sourceDialogId });
        }

        public static async Task SendNoteRenamed(this ITriggerService triggerService, string id, string name, string category){
            await triggerService.SendTrigger(new OnNoteRenamedRequest{ Id = id, Name = name, Category = category });
        }

        /// <summary>
        /// Both values are sent; NotesService passes the same Id for each.
        /// </summary>
        public static async Task SendNoteDeleted(this ITriggerService triggerService, string id, string noteId){
            await triggerService.SendTrigger(new OnNoteDeletedRequest{ Id = id, NoteId = noteId });
        }

        public static async Task SendNoteStarToggled(this ITriggerService triggerService, string id, bool isStarred){
            await triggerService.SendTrigger(new OnNoteStarToggledRequest{ Id = id, IsStarred = isStarred });
        }
    }
}
