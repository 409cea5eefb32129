/*
 * Implements the note, tab and vault tools as async methods that return an Ok or Fail object
 * carrying a code such as INVALID_ARGUMENT, NOT_FOUND or NO_WINDOW. The note tools validate their
 * arguments first and, apart from create, look the note up with FindNote. Anything that touches
 * pages, tabs or the window runs inside McpBridge.RunOnDispatcherAsync, while service calls,
 * polling and file checks stay outside it. ShowNote is the shared step for tools that need the
 * note on screen, and BringToFront is called only from inside dispatcher callbacks. The unlock
 * tools drive the same dialog a user sees, then poll IsUnlocked every half second.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Ixvanix.App.ViewModels.Notes;
using Ixvanix.Common.Helpers;
using Mcp.Bridge;
using NeatView.Automation;
using NeatView.Controls.TabsControl;
using Newtonsoft.Json.Linq;

/// <summary>
/// The note, tab and vault tools of the catalogue.
/// </summary>
internal static partial class McpToolCatalog
{
    // ------------------------------------------------------------------
    // Notes
    // ------------------------------------------------------------------

    private static async Task<JObject> CreateNote(string name, string category, bool open)
    {
        // This check comes before the service call, so a blank name creates nothing.
        if (string.IsNullOrWhiteSpace(name)) return Fail("INVALID_ARGUMENT", "name is required.");

        // A blank category is stored as no category rather than as whitespace.
        var note = await NotesService().Create(name, string.IsNullOrWhiteSpace(category) ? null : category, AutomationDialogId);

        if (open)
        {
            await McpBridge.RunOnDispatcherAsync(() =>
            {
                // The tab is built around the new note, and the window is raised in the same
                // dispatcher call.
                TabsControlManager.Instance.Open(new NotesPageViewModel(new NoteViewModel(note)).BuildUp(), null, true);
                BringToFront();
                return Task.FromResult(true);
            });
        }

        // A note without a category is reported as an empty string, and opened echoes the request
        // flag rather than checking the tab.
        return Ok(new JObject
        {
            ["id"] = note.Id,
            ["name"] = note.Name,
            ["category"] = note.Category ?? string.Empty,
            ["opened"] = open
        });
    }

    private static async Task<JObject> RenameNote(string id, string name, string category)
    {
        if (string.IsNullOrWhiteSpace(id)) return Fail("INVALID_ARGUMENT", "id is required.");
        if (string.IsNullOrWhiteSpace(name)) return Fail("INVALID_ARGUMENT", "name is required.");

        var note = await FindNote(id);
        if (note == null) return Fail("NOT_FOUND", $"No note with id '{id}'.");

        // The service replaces the category even with null, so an omitted one is passed on as it is.
        category = category ?? note.Category;
        await NotesService().Rename(id, name, category);

        // The reply echoes the values sent to the service instead of reading the note back.
        return Ok(new JObject { ["id"] = id, ["name"] = name, ["category"] = category ?? string.Empty });
    }

    private static async Task<JObject> StarNote(string id, bool starred)
    {
        if (string.IsNullOrWhiteSpace(id)) return Fail("INVALID_ARGUMENT", "id is required.");

        var note = await FindNote(id);
        if (note == null) return Fail("NOT_FOUND", $"No note with id '{id}'.");

        // The service only toggles, so it is called only when the flag differs.
        var changed = note.IsStarred != starred;
        // For example, a note already starred with starred=true skips the call and reports changed
        // false, while an unstarred one is toggled once and reports changed true.
        if (changed) await NotesService().ToggleStar(id);

        return Ok(new JObject { ["id"] = id, ["starred"] = starred, ["changed"] = changed });
    }

    /// <summary>
    /// Nothing is deleted here: the note is shown and its page's delete command is run, so the
    /// outcome depends on the user's answer in the app.
    /// </summary>
    private static async Task<JObject> RequestDeleteNote(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return Fail("INVALID_ARGUMENT", "id is required.");

        var note = await FindNote(id);
        if (note == null) return Fail("NOT_FOUND", $"No note with id '{id}'.");

        // With newTab false an existing tab is reused, but ShowNote still falls back to opening a
        // new tab when no open tab can select the note.
        var page = await ShowNote(id, false);
        if (page == null) return Fail("NO_WINDOW", "No Belrator notes tab is open to show the prompt in.");

        // The page's own delete command shows the confirmation; the user answers it.
        await McpBridge.RunOnDispatcherAsync(() =>
        {
            page.RemoveCommand.Execute(null);
            return Task.FromResult(true);
        });

        return Ok(new JObject
        {
            ["id"] = id,
            ["name"] = note.Name,
            ["prompted"] = true,
            ["message"] = "Belrator is asking the user to confirm the delete. Call belrator_list_notes afterwards to see what they chose."
        });
    }

    private static async Task<JObject> OpenNote(string id, bool newTab)
    {
        if (string.IsNullOrWhiteSpace(id)) return Fail("INVALID_ARGUMENT", "id is required.");

        var note = await FindNote(id);
        if (note == null) return Fail("NOT_FOUND", $"No note with id '{id}'.");

        var page = await ShowNote(id, newTab);
        if (page == null) return Fail("NO_WINDOW", "No Belrator notes tab is open.");

        // newTab is echoed from the request, and the name passes through ValueIfUnlocked as it
        // does in ListTabs.
        return Ok(new JObject { ["id"] = id, ["name"] = await ValueIfUnlocked(note.Name), ["newTab"] = newTab });
    }

    private static async Task<JObject> ListTabs()
    {
        // The open pages are queried and copied into a list on the dispatcher; the awaited name
        // lookups below run afterwards, outside it.
        var tabs = await McpBridge.RunOnDispatcherAsync(() =>
        {
            var active = NotesPageViewModel.GetActiveInstance();
            // Foreground compares each page with the active instance by reference; a page with no
            // selected note gives a null name.
            return Task.FromResult(NotesPageViewModel.GetOpenInstances()
                .Select(p => new { Page = p, Id = p.GetSelectedNoteId(), Name = p.SelectedNote?.Name, Foreground = p == active, Unsaved = p.HasUnsavedChanges() })
                .ToList());
        });

        var arr = new JArray();
        foreach (var tab in tabs)
        {
            arr.Add(new JObject
            {
                ["noteId"] = tab.Id,
                ["name"] = await ValueIfUnlocked(tab.Name),
                ["foreground"] = tab.Foreground,
                ["unsaved"] = tab.Unsaved
            });
        }

        // count always equals the number of entries in tabs.
        return Ok(new JObject { ["count"] = arr.Count, ["tabs"] = arr });
    }

    private static async Task<JObject> ExportPdf(string id, string path, bool overwrite)
    {
        if (string.IsNullOrWhiteSpace(id)) return Fail("INVALID_ARGUMENT", "id is required.");
        if (string.IsNullOrWhiteSpace(path)) return Fail("INVALID_ARGUMENT", "path is required.");

        var note = await FindNote(id);
        if (note == null) return Fail("NOT_FOUND", $"No note with id '{id}'.");

        string destination;
        try
        {
            // Errors thrown while resolving the destination are reported as INVALID_ARGUMENT,
            // carrying their own message.
            destination = ResolvePdfDestination(path, note.Name);
        }
        catch (Exception e)
        {
            return Fail("INVALID_ARGUMENT", e.Message);
        }

        // An existing file is kept unless overwrite is true.
        if (File.Exists(destination) && !overwrite)
        {
            return Fail("EXISTS", $"'{destination}' already exists. Pass overwrite=true to replace it.");
        }

        try
        {
            // The folder is created and any old file deleted before the export, so the size check
            // afterwards can only see a file written by this export.
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            if (File.Exists(destination)) File.Delete(destination);
        }
        catch (Exception e)
        {
            return Fail("FAILED", $"Could not prepare '{destination}': {e.Message}");
        }

        // The note must be showing in a tab, because that tab's page runs the export.
        var page = await ShowNote(id, false);
        if (page == null) return Fail("NO_WINDOW", "No Belrator notes tab is open to print from.");

        try
        {
            var exported = await McpBridge.RunOnDispatcherAsync(() => page.ExportNoteToPdfAsync(destination));
            // A false result means the page's editor could not export yet.
            if (!exported) return Fail("NO_EDITOR", "The note's editor is not ready. Try again in a moment.");
        }
        catch (Exception e)
        {
            return Fail("FAILED", $"Could not export: {e.Message}");
        }

        // A size of zero is taken to mean the file never appeared.
        var size = await WaitForFileSize(destination);
        if (size == 0) return Fail("FAILED", $"The PDF did not appear at '{destination}'.");

        return Ok(new JObject { ["id"] = id, ["name"] = note.Name, ["path"] = destination, ["bytes"] = size });
    }

    // ------------------------------------------------------------------
    // Vault
    // ------------------------------------------------------------------

    private static async Task<JObject> Lock()
    {
        // With encryption off there is no vault to lock, so the call fails instead of pushing the
        // trigger.
        if (!SettingsEncrypted())
        {
            return Fail("ENCRYPTION_OFF", "Encryption is not enabled, so there is nothing to lock.");
        }

        // The same trigger the lock hotkey and the settings popup push.
        await TriggerService().Push(new AppNotification());
        // locked is reported as true once the trigger has been pushed; the vault state is not read
        // back.
        return Ok(new JObject { ["locked"] = true });
    }

    private static async Task<JObject> RequestUnlock(int waitSeconds)
    {
        // A vault that is already open answers at once, with waited 0 and no change to the window.
        if (await IsUnlocked()) return Ok(new JObject { ["unlocked"] = true, ["waited"] = 0 });

        await McpBridge.RunOnDispatcherAsync(() =>
        {
            BringToFront();
            return Task.FromResult(true);
        });

        // The wait is clamped to 0 through 120 seconds: 300 becomes 120, and -5 becomes 0, in
        // which case the loop never runs and unlocked stays false.
        var wait = Math.Max(0, Math.Min(120, waitSeconds));
        var started = DateTime.UtcNow;
        var unlocked = false;
        // The loop polls every 500 ms. Because IsUnlocked is checked before the elapsed time, the
        // result reported is that of the last poll.
        while (wait > 0 && !(unlocked = await IsUnlocked()) && (DateTime.UtcNow - started).TotalSeconds < wait)
        {
            await Task.Delay(500);
        }

        // waited is counted in whole seconds, truncated.
        return Ok(new JObject
        {
            ["unlocked"] = unlocked,
            ["waited"] = (int)(DateTime.UtcNow - started).TotalSeconds,
            ["message"] = unlocked ? "The vault is unlocked." : "The unlock prompt is showing in Belrator. Ask the user to unlock there."
        });
    }

    private static async Task<JObject> Unlock(string password)
    {
        if (string.IsNullOrEmpty(password)) return Fail("INVALID_ARGUMENT", "password is required.");
        // An open vault returns alreadyUnlocked without typing anything.
        if (await IsUnlocked()) return Ok(new JObject { ["unlocked"] = true, ["alreadyUnlocked"] = true });

        // The back-off is checked before anything is typed, so a rate-limited call leaves the
        // dialog untouched.
        var backoff = UnlockBackoffSeconds();
        if (backoff > 0) return Fail("RATE_LIMITED", $"Too many failed attempts. Wait {backoff} seconds before trying again.");

        await McpBridge.RunOnDispatcherAsync(() =>
        {
            BringToFront();
            return Task.FromResult(true);
        });

        // Typed into the unlock dialog and confirmed through its command, as the user would.
        var typed = await UiAutomation.TypeInto("@passwordBox", password, false);
        // A missing password box and a failed command both count as no unlock prompt showing.
        if (!typed.Ok) return Fail("NO_UNLOCK_PROMPT", "The unlock prompt is not showing in Belrator.");
        var invoked = await UiAutomation.Invoke(nameof(UnlockNotesViewModel), "UnlockCommand", null);
        if (!invoked.Ok) return Fail("NO_UNLOCK_PROMPT", "The unlock prompt is not showing in Belrator.");

        // Key derivation takes a moment; waits up to 15 seconds for the vault to open.
        for (var attempt = 0; attempt < 30; attempt++)
        {
            if (await IsUnlocked()) return Ok(new JObject { ["unlocked"] = true });
            await Task.Delay(500);
        }

        // This is reached when 30 polls pass without the vault opening.
        return UnlockFailed("The passphrase was not accepted.");
    }

    // ------------------------------------------------------------------
    // Editor coherence
    // ------------------------------------------------------------------

    /// <summary>
    /// The unsaved editor content of a note open in a tab, or null when no tab has unsaved edits of it.
    /// </summary>
    private static Task<string> InternalUnsaved(string id)
    {
        // The tabs are scanned on the dispatcher. The first tab on this note whose read returns
        // content wins; tabs without unsaved edits give null and are skipped.
        return McpBridge.RunOnDispatcherAsync(async () =>
        {
            foreach (var page in NotesPageViewModel.GetOpenInstances().Where(p => p.GetSelectedNoteId() == id))
            {
                var content = await page.ReadNoteContentIfDirtyAsync();
                if (content != null) return content;
            }

            return null;
        });
    }

    /// <summary>
    /// Reloads the note into every tab showing it; true when one was refreshed.
    /// </summary>
    private static Task<bool> RefreshEditor(string id)
    {
        // Every tab showing the note is reloaded, not just the first; false means no tab shows it.
        return McpBridge.RunOnDispatcherAsync(() =>
        {
            var refreshed = false;
            foreach (var page in NotesPageViewModel.GetOpenInstances().Where(p => p.GetSelectedNoteId() == id))
            {
                page.RefreshEditorContent();
                refreshed = true;
            }

            return Task.FromResult(refreshed);
        });
    }

    /// <summary>
    /// Brings Belrator to the front showing the note: a tab already showing it, a new tab, or the
    /// foreground tab switched to it. Null when no notes tab can show it.
    /// </summary>
    private static async Task<NotesPageViewModel> ShowNote(string id, bool newTab)
    {
        // The note is looked up before entering the dispatcher. A missing note still allows an
        // existing tab to be reused, but prevents a new one.
        var note = await FindNote(id);
        return await McpBridge.RunOnDispatcherAsync(() =>
        {
            BringToFront();
            var page = newTab ? null : NotesPageViewModel.GetOpenInstances().FirstOrDefault(p => p.GetSelectedNoteId() == id);
            // If no tab already shows the note, the active tab, or else the first open one, is
            // switched to it; if it cannot select the note, page goes back to null.
            if (page == null && !newTab)
            {
                page = NotesPageViewModel.GetActiveInstance() ?? NotesPageViewModel.GetOpenInstances().FirstOrDefault();
                if (page != null && !page.SelectNoteById(id)) page = null;
            }

            // With newTab true this is the only way to get a page, so a new tab is opened whenever
            // the note exists and an application is running.
            if (page == null && note != null && Application.Current != null)
            {
                page = new NotesPageViewModel(new NoteViewModel(note)).BuildUp();
                TabsControlManager.Instance.Open(page, null, true);
                return Task.FromResult(page);
            }

            // A reused page is selected so that it becomes the visible tab.
            if (page != null) TabsControlManager.Instance.Select(page);
            return Task.FromResult(page);
        });
    }

    private static void BringToFront()
    {
        // With no application or no main window, nothing changes.
        var window = Application.Current?.MainWindow;
        if (window == null) return;

        // A minimized window is restored first, then shown and activated.
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Show();
        window.Activate();
    }
}
