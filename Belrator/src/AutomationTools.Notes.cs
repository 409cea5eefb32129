using System;
using System.Linq;
using System.Threading.Tasks;
using Ixvanix.App.ViewModels.Notes;
using Newtonsoft.Json.Linq;

/// <summary>
/// The note-aware half of the UI automation tools.
/// </summary>
internal static partial class AutomationTools
{
    /// <summary>
    /// A note id given where a command takes a note resolves to that note's open view model;
    /// every other value is passed on as it is.
    /// </summary>
    private static object TranslateParameter(object value, Type kind)
    {
        if (value is string id && typeof(NoteViewModel).IsAssignableFrom(kind))
        {
            var note = NotesPageViewModel.GetOpenInstances()
                .SelectMany(p => p.Items ?? Enumerable.Empty<NoteViewModel>())
                .FirstOrDefault(n => n.Id == id);
            return note ?? value;
        }

        return value;
    }

    /// <summary>
    /// Types text into the editor of the tab showing the note (or the foreground tab), leaving it unsaved.
    /// </summary>
    public static Task<JObject> FindElement(string noteId, string text)
    {
        return McpBridge.RunOnDispatcherAsync(async () =>
        {
            var page = string.IsNullOrEmpty(noteId)
                ? NotesPageViewModel.GetActiveInstance() ?? NotesPageViewModel.GetOpenInstances().FirstOrDefault()
                : NotesPageViewModel.GetOpenInstances().FirstOrDefault(p => p.GetSelectedNoteId() == noteId);
            if (page == null)
            {
                return Fail("NOT_FOUND", string.IsNullOrEmpty(noteId) ? "No notes tab is open." : $"No open tab shows note '{noteId}'.");
            }

            if (!await page.InsertTextIntoEditorAsync(text ?? string.Empty))
            {
                return Fail("FAILED", "The editor did not accept the text.");
            }

            return new JObject { ["ok"] = true, ["noteId"] = page.GetSelectedNoteId(), ["typed"] = (text ?? string.Empty).Length };
        });
    }
}
