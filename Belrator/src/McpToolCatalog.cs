/*
 * Builds the catalogue of tools offered to an MCP agent and routes each call to a handler that
 * reads or changes notes through services resolved from the app's container. DispatchToolAsync
 * checks every call in a fixed order before a switch picks the handler: the bridge must be
 * enabled, write permission must be on for write tools, and the vault must be unlocked for tools
 * that touch note data. Debug and unlock tools are checked again inside the switch, because the
 * catalogue only hides them. Writes and image inserts start from any unsaved editor buffer, save
 * through the encryption service, then refresh the editor and push a content-updated notification.
 * Static failure count and time, set by UnlockFailed, feed the wait computed by
 * UnlockBackoffSeconds.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ixvanix.Common;
using Ixvanix.Common.Implementation;
using Ixvanix.Models.Models.Misc;
using Ixvanix.Models.Settings;
using Ixvanix.Requests.Notifications.Notes;
using Ixvanix.Requests.Requests;
using Autofac;
using Mcp.Bridge;
using Newtonsoft.Json.Linq;

/// <summary>
/// The tool surface exposed to an agent, and its handlers.
/// </summary>
internal static partial class McpToolCatalog
{
    /// <summary>
    /// Count of unlock failures recorded by UnlockFailed, which UnlockBackoffSeconds turns into a
    /// wait; being static, it is shared by every caller in the process.
    /// </summary>
    private static int unlockFailures;
    /// <summary>
    /// Time of the most recent unlock failure, stamped with DateTime.UtcNow so the elapsed time
    /// measured in UnlockBackoffSeconds compares like with like.
    /// </summary>
    private static DateTime lastUnlockFailure;
    /// <summary>
    /// Generated once when the class is initialised and unchanged afterwards, so every
    /// NoteContentUpdated pushed from here carries the same sender id for the life of the process.
    /// </summary>
    private static readonly Guid AutomationDialogId = Guid.NewGuid();

    // ------------------------------------------------------------------
    // Catalogue
    // ------------------------------------------------------------------

    public static JArray GetToolDefinitions()
    {
        // Sixteen core tools are always listed. The flags checked below are read on every call, so
        // the returned list follows the current settings rather than a snapshot taken at startup.
        var tools = new JArray
        {
            Define(
                "belrator_status",
                "Check whether Belrator is running and ready. Returns app version, whether note " +
                "encryption is enabled, whether the vault is currently unlocked, the number of " +
                "notes (null while locked), and whether write tools are enabled. Call this first " +
                "- it is answerable even while the vault is locked.",
                Props()),

            Define(
                "belrator_list_notes",
                "List the user's notes as metadata only - id, name, category, starred flag and " +
                "dates. Never returns note content. Optionally filter by category. Requires the " +
                "vault to be unlocked: note names and categories are the user's data too, and " +
                "are not readable while Belrator is locked.",
                Props(P("category", "string", "Only return notes in this category. Omit for all notes.")),
                Array.Empty<string>()),

            Define(
                "belrator_tabs",
                "See what the user is actually looking at: every open Belrator tab, which note each one " +
                "is showing, which is in the foreground, and whether it has unsaved edits. Use this " +
                "for 'what note am I on?', 'what do I have open?', or before writing, so you know " +
                "whether the user will see the change happen. Requires the vault to be unlocked, " +
                "because it reports note names.",
                Props()),

            Define(
                "belrator_read_note",
                "Read one note's full content. Returns Markdown by default. Formats: 'markdown' " +
                "(headings, lists, bold/italic/strike, links, quotes, code), 'text' (plain, no " +
                "formatting), 'delta' (the raw Quill JSON - use this only if you intend to write it " +
                "back unchanged). Returns LOCKED if the vault is locked, NOT_FOUND for a bad id; an " +
                "empty note returns empty content.",
                Props(
                    P("id", "string", "Id of the note, from belrator_list_notes or belrator_search_notes."),
                    P("format", "string", "markdown (default), text, or delta.")),
                new[] { "id" }),

            Define(
                "belrator_search_notes",
                "Full-text search across every note, returning matching notes with a match count and " +
                "a short snippet of surrounding text - not the whole note. Notes are decrypted on demand, " +
                "so this needs the vault unlocked; when it is locked the result says so rather than " +
                "silently returning nothing.",
                Props(P("query", "string", "Text to search for. Case-insensitive.")),
                new[] { "query" }),

            Define(
                "belrator_append_note",
                "Append text to the end of a note. This is the SAFE way to write: it never re-encodes " +
                "the existing content, so formatting it does not understand cannot be damaged. Prefer " +
                "it over belrator_write_note whenever you are adding rather than replacing. If the note is " +
                "open in Belrator the user sees the text appear immediately.",
                Props(
                    P("id", "string", "Id of the note."),
                    P("text", "string", "Text to append."),
                    P("format", "string", "'text' (default, plain paragraphs, lossless) or 'markdown' to convert formatting.")),
                new[] { "id", "text" }),

            Define(
                "belrator_write_note",
                "Replace a note's entire content. DESTRUCTIVE - the previous content is gone and Belrator " +
                "has no undo. Confirm with the user first, and prefer belrator_append_note when adding. " +
                "Formatting outside the supported Markdown subset (underline, colours, fonts, " +
                "alignment, images) will be lost; the response reports how much content was replaced.",
                Props(
                    P("id", "string", "Id of the note."),
                    P("content", "string", "The new content."),
                    P("format", "string", "'markdown' (default), 'text', or 'delta' for raw Quill JSON.")),
                new[] { "id", "content" }),

            Define(
                "belrator_create_note",
                "Create a new, empty note and return its id. Set open=true to also open it in a tab and " +
                "bring Belrator to the front so the user can see it.",
                Props(
                    P("name", "string", "Title of the new note."),
                    P("category", "string", "Optional category to file it under."),
                    P("open", "boolean", "Open the new note in a Belrator tab. Default false.")),
                new[] { "name" }),

            Define(
                "belrator_rename_note",
                "Rename an existing note, and optionally move it to a different category. Omitting " +
                "category keeps the note's current one.",
                Props(
                    P("id", "string", "Id of the note, from belrator_list_notes."),
                    P("name", "string", "The new title."),
                    P("category", "string", "Optional new category. Omit to keep the current one.")),
                new[] { "id", "name" }),

            Define(
                "belrator_delete_note",
                "Ask the user to delete a note. This does NOT delete anything by itself: it brings Belrator " +
                "to the front with the note open and Belrator's own confirmation prompt showing, and the " +
                "user answers it. Belrator has no undo, so the irreversible step stays a human action - the " +
                "same reason belrator_request_unlock never handles the passphrase. It returns as soon as the " +
                "prompt is on screen; tell the user to answer it, then call belrator_list_notes to see what " +
                "they chose. Never claim the note is deleted until you have checked. Takes an id only, " +
                "never a name, so a wrong match cannot destroy the wrong note.",
                Props(P("id", "string", "Id of the note to delete, from belrator_list_notes.")),
                new[] { "id" }),

            Define(
                "belrator_insert_image",
                "Add an image to the end of a note from a file on this machine. Give the absolute path " +
                "and Belrator reads the file itself, so the picture never has to pass through you as base64 " +
                "- which is the only practical way to do it, since one screenshot encoded costs more " +
                "context than most whole conversations. The image is stored inside the encrypted note " +
                "and costs about a third more than the file on disk, hence the 10 MB limit. PNG, JPEG, " +
                "GIF, WebP, BMP and SVG.",
                Props(
                    P("id", "string", "Id of the note, from belrator_list_notes."),
                    P("path", "string", "Absolute path to the image file on this machine."),
                    P("caption", "string", "Optional line of text to place under the image.")),
                new[] { "id", "path" }),

            Define(
                "belrator_export_pdf",
                "Export one note to a PDF at a path you choose, with no save dialog. The path may be a " +
                "folder - the file is then named after the note - or end in '.pdf' to name it yourself; " +
                "either way it must be absolute, and a missing folder is created. Refuses to overwrite an " +
                "existing file unless overwrite is true. Side effect: Belrator comes to the front and switches " +
                "to this note, because the export prints the live editor - which also means it captures " +
                "unsaved edits, exactly as the toolbar's PDF button does. Returns the full path written " +
                "and its size.",
                Props(
                    P("id", "string", "Id of the note to export, from belrator_list_notes."),
                    P("path", "string", "Absolute destination. A folder, or a full path ending in '.pdf'."),
                    P("overwrite", "boolean", "Replace the file if it already exists. Default false.")),
                new[] { "id", "path" }),

            Define(
                "belrator_request_unlock",
                "Ask the user to unlock their notes. Belrator's vault is protected by a passphrase that " +
                "only the user can enter, so this brings the Belrator window to the front with the unlock " +
                "prompt showing - it never asks you for, or handles, the passphrase. Call it when " +
                "another tool returns LOCKED, then tell the user to unlock in the app. Pass " +
                "waitSeconds to have this call block until they do (up to 120s) instead of polling " +
                "belrator_status yourself.",
                Props(P("waitSeconds", "integer", "Seconds to wait for the user to unlock, 0-120. Default 0 (return immediately).")),
                Array.Empty<string>()),

            Define(
                "belrator_open_note",
                "Show a note to the user: brings Belrator to the front and switches the current tab to that " +
                "note, the way clicking it in the note list does. If a tab is already showing it, nothing " +
                "is duplicated. Use this when the user asks to see or look at a note rather than to be " +
                "told its contents.",
                Props(
                    P("id", "string", "Id of the note, from belrator_list_notes."),
                    P("newTab", "boolean", "Open in a NEW tab instead of switching the current one. Default false.")),
                new[] { "id" }),

            Define(
                "belrator_star_note",
                "Star or unstar a note. Starred notes sort to the top of the user's list.",
                Props(
                    P("id", "string", "Id of the note."),
                    P("starred", "boolean", "true to star, false to unstar. Default true.")),
                new[] { "id" }),

            Define(
                "belrator_lock",
                "Lock the vault, clearing the decryption key from memory - the same as the user's lock " +
                "hotkey. Safe and reversible: only the user can unlock again. Use it when they ask you to " +
                "lock up or say they are stepping away.",
                Props()),
        };

        // Eleven debug tools are added only while automation is on. DispatchToolAsync still
        // refuses them when it is off, because a client can call a name it was never shown.
        if (McpBridge.AutomationEnabled)
        {
            // Defined without a required list, so Define emits an empty "required" array and every
            // argument of this tool is optional.
            tools.Add(Define(
                "belrator_ui_tree",
                "DEBUG/TEST ONLY. Snapshot the live UI: every open view model with its title, its " +
                "bindable properties and its commands (with CanExecute). Call this first to learn " +
                "what can be targeted. The deepest node is usually the modal dialog on top.",
                Props(P("properties", "boolean", "Include property values. Default true."))));

            tools.Add(Define(
                "belrator_ui_clickables",
                "DEBUG/TEST ONLY. List what a user could actually click right now: every button, menu " +
                "item, toggle, list and text box on screen, each with the address to drive it, whether " +
                "it is enabled, and whether a click would really land on it (hitTestable = false means " +
                "something is covering it). belrator_ui_tree tells you what commands exist; this tells you " +
                "what is reachable. Use it to walk a user path rather than guessing at view models.",
                Props(
                    P("scope", "string", "View model type name to look inside. Omit for the whole window."),
                    P("includeHidden", "boolean", "Also list collapsed or off-screen controls. Default false."))));

            // The required "element" is the address string produced by belrator_ui_clickables;
            // DispatchUiTool forwards it unchecked to AutomationTools.Click.
            tools.Add(Define(
                "belrator_ui_click",
                "DEBUG/TEST ONLY. Click a control by the address belrator_ui_clickables gave you, through " +
                "its automation peer - the same invoke, toggle or select a real mouse click runs. " +
                "Unlike belrator_ui_invoke this refuses a control that is hidden or disabled, so it tests " +
                "the path a user can actually take.",
                Props(P("element", "string", "Element address, e.g. '@SaveButton' or '@ComboBox:2'.")),
                new[] { "element" }));

            tools.Add(Define(
                "belrator_ui_get",
                "DEBUG/TEST ONLY. Read one value from a view model by path, e.g. 'SelectedNote.Name' " +
                "or 'Items[0].Category'.",
                Props(
                    P("target", "string", "View model type name, or #index from belrator_ui_tree. Omit for the topmost."),
                    P("path", "string", "Property path.")),
                new[] { "path" }));

            tools.Add(Define(
                "belrator_ui_set",
                "DEBUG/TEST ONLY. Write one bindable property on a view model - the equivalent of typing into a field.",
                Props(
                    P("target", "string", "View model type name, or #index. Omit for the topmost."),
                    P("path", "string", "Property path."),
                    P("value", "string", "New value; converted to the property's type.")),
                new[] { "path", "value" }));

            tools.Add(Define(
                "belrator_ui_invoke",
                "DEBUG/TEST ONLY. Execute a command on a view model - the same ICommand the button runs, " +
                "not simulated input. Handlers are async, so follow with belrator_ui_wait to observe the " +
                "result. Note this does NOT prove the control was visible or enabled on screen; pair it " +
                "with belrator_screenshot when that matters.",
                Props(
                    P("target", "string", "View model type name, or #index. Omit for the topmost."),
                    P("command", "string", "Command property name, e.g. CreateNewCommand."),
                    P("parameter", "string", "Optional command parameter. A note id is resolved to its view model.")),
                new[] { "command" }));

            // The defaults stated in these descriptions are not applied here: DispatchUiTool
            // passes 0 for an absent timeoutSeconds and leaves the default to
            // AutomationTools.WaitFor.
            tools.Add(Define(
                "belrator_ui_wait",
                "DEBUG/TEST ONLY. Poll a view-model path until it equals the expected value, or time " +
                "out. Use after belrator_ui_invoke instead of sleeping.",
                Props(
                    P("target", "string", "View model type name, or #index."),
                    P("path", "string", "Property path to poll."),
                    P("expected", "string", "Value to wait for. Compared as text."),
                    P("timeoutSeconds", "integer", "1-60. Default 10.")),
                new[] { "path", "expected" }));

            // DispatchUiTool passes scale 1 when the argument is absent; mode goes through as
            // given, including null.
            tools.Add(Define(
                "belrator_screenshot",
                "DEBUG/TEST ONLY. Capture the Belrator window to a PNG and return its path, so you can look " +
                "at it. Default mode ('window') renders the app's visual tree, so it works while the " +
                "window is occluded or in the background and the note editor's offscreen-rendered " +
                "content comes out - but a WPF Popup lives in its own top-level window, so dropdown " +
                "lists, context menus and the note toggle's category panel are ABSENT from it. Use mode " +
                "'desktop' when you need to see inside a popup: it blits the window's screen rectangle, " +
                "which includes them, but needs the window on screen and in front. Both modes return " +
                "dpiScale and windowRect so you can map a point in the image back to a screen coordinate.",
                Props(
                    P("mode", "string", "'window' (default, no popups) or 'desktop' (includes popups)."),
                    P("scale", "integer", "1-4, default 1. Renders the tree that many times larger in 'window' mode - a real re-render, so text and vectors gain detail rather than being blown up. Ignored by 'desktop', which photographs the screen. Use it for anything that will be looked at closely."))));

            // An absent lines argument reaches AutomationTools.TailLog as 0, so the advertised
            // default of 50 is applied there, not here.
            tools.Add(Define(
                "belrator_logs",
                "DEBUG/TEST ONLY. Tail the app log and report how many lines look like errors. Use it " +
                "to assert a flow produced no exceptions.",
                Props(P("lines", "integer", "How many trailing lines, 1-500. Default 50."))));

            tools.Add(Define(
                "belrator_ui_type",
                "DEBUG/TEST ONLY. Type text into the open note editor as a user would, leaving it unsaved " +
                "and dirty. Exists so the write-coherence path (adopting an editor buffer that has not " +
                "been saved) can be staged and tested.",
                Props(
                    P("noteId", "string", "Note whose editor to type into. Omit for any open page."),
                    P("text", "string", "Text to type.")),
                new[] { "text" }));

            tools.Add(Define(
                "belrator_ui_type_into",
                "DEBUG/TEST ONLY. Type into a text or password box addressed as an element, which is the " +
                "only way to reach a PasswordBox - its Password is not bindable, so belrator_ui_set cannot " +
                "touch it. Without this, every password path (change, remove, import, export) is " +
                "untestable. Typing into a password box needs the same permission as belrator_unlock, so " +
                "never ask the user for a passphrase to use here.",
                Props(
                    P("element", "string", "Element address, e.g. '@CurrentPasswordBox' or '@PasswordBox:2'."),
                    P("text", "string", "Text to type."),
                    P("append", "boolean", "Append instead of replacing. Default false.")),
                new[] { "element", "text" }));
        }

        // The passphrase tool is advertised only while unlocking is allowed. The matching case in
        // DispatchToolAsync checks the same flag again before it runs.
        if (McpBridge.AllowUnlock)
        {
            tools.Add(Define(
                "belrator_unlock",
                "Unlock the vault with the user's passphrase, by typing it into the unlock dialog and " +
                "clicking Unlock exactly as they would. DISCOURAGED: prefer belrator_request_unlock, which " +
                "prompts the user directly and never exposes the passphrase. Only use this when the " +
                "user has already given you their passphrase in this conversation and asked you to use " +
                "it - never ask for it yourself, and never repeat it back or write it into a file, a " +
                "note or a commit. Remember it also lands in the conversation transcript.",
                Props(P("password", "string", "The vault passphrase, supplied by the user.")),
                new[] { "password" }));
        }

        // At most 28 definitions: 16 core, plus 11 with automation, plus 1 with unlock allowed.
        return tools;
    }

    /// <summary>
    /// Whether a tool changes notes, and so is refused while write tools are turned off.
    /// </summary>
    public static bool IsWriteTool(string tool)
    {
        // Exact, case-sensitive comparison. "Belrator_Write_Note" is not treated as a write tool,
        // but it also matches no case in DispatchToolAsync, so it ends as UNKNOWN_TOOL rather than
        // slipping past the write gate. belrator_export_pdf counts as a write tool here even
        // though it writes a file rather than a note.
        return tool == "belrator_create_note"
            || tool == "belrator_rename_note"
            || tool == "belrator_append_note"
            || tool == "belrator_write_note"
            || tool == "belrator_star_note"
            || tool == "belrator_delete_note"
            || tool == "belrator_insert_image"
            || tool == "belrator_export_pdf";
    }

    /// <summary>
    /// Whether a tool touches note data and so is refused while the vault is locked.
    /// </summary>
    public static bool RequiresVaultUnlock(string tool)
    {
        // Every write tool plus four readers. Status, request_unlock, lock, open_note and all
        // debug tools are absent, so they pass the lock gate and their handlers must cope with a
        // locked vault themselves.
        return IsWriteTool(tool)
            || tool == "belrator_read_note"
            || tool == "belrator_search_notes"
            || tool == "belrator_list_notes"
            || tool == "belrator_tabs";
    }

    // ------------------------------------------------------------------
    // Dispatch
    // ------------------------------------------------------------------

    public static async Task<JObject> DispatchToolAsync(string toolName, JToken arguments)
    {
        // The gates run in this order so the broadest refusal wins: with MCP off, nothing else is
        // evaluated and the vault is never queried.
        if (!McpBridge.Enabled)
        {
            return Fail("MCP_DISABLED", "Belrator's MCP access is turned off. The user can enable it in Belrator under Settings > MCP.");
        }

        // The write gate runs before the lock gate. A write tool called while writes are off and
        // the vault is locked reports WRITE_DISABLED, so the agent is not asked to unlock for a
        // call that would be refused anyway.
        if (IsWriteTool(toolName) && !McpBridge.WriteEnabled)
        {
            return Fail("WRITE_DISABLED", "Write tools are turned off in Belrator's settings.");
        }

        // Short-circuit && means IsUnlocked, which can reach the encryption service, runs only for
        // tools that need it.
        if (RequiresVaultUnlock(toolName) && !await IsUnlocked())
        {
            return Fail("LOCKED", "Belrator's notes are locked. Call belrator_request_unlock to prompt the user, then retry.");
        }

        // The argument defaults supplied here (open false, newTab false, overwrite false, starred
        // true, waitSeconds 0) are the ones the schemas advertise; handlers receive
        // already-defaulted values.
        switch (toolName)
        {
            case "belrator_status":
                return await Status();
            case "belrator_list_notes":
                return await ListNotes(McpEnvelope.Str(arguments, "category"));
            case "belrator_create_note":
                return await CreateNote(McpEnvelope.Str(arguments, "name"), McpEnvelope.Str(arguments, "category"), McpEnvelope.Bool(arguments, "open", false));
            case "belrator_rename_note":
                return await RenameNote(McpEnvelope.Str(arguments, "id"), McpEnvelope.Str(arguments, "name"), McpEnvelope.Str(arguments, "category"));
            case "belrator_read_note":
                return await ReadNote(McpEnvelope.Str(arguments, "id"), McpEnvelope.Str(arguments, "format"));
            case "belrator_search_notes":
                return await SearchNotes(McpEnvelope.Str(arguments, "query"));
            case "belrator_append_note":
                // Append defaults to plain text and replace to Markdown, matching their schemas.
                // The ?? applies only when Str returns null, so an explicit empty format reaches
                // Write, which turns it into "markdown".
                return await Write(McpEnvelope.Str(arguments, "id"), McpEnvelope.Str(arguments, "text"), McpEnvelope.Str(arguments, "format") ?? "text", true);
            case "belrator_write_note":
                return await Write(McpEnvelope.Str(arguments, "id"), McpEnvelope.Str(arguments, "content"), McpEnvelope.Str(arguments, "format") ?? "markdown", false);
            case "belrator_delete_note":
                return await RequestDeleteNote(McpEnvelope.Str(arguments, "id"));
            case "belrator_insert_image":
                return await InsertImage(McpEnvelope.Str(arguments, "id"), McpEnvelope.Str(arguments, "path"), McpEnvelope.Str(arguments, "caption"));
            case "belrator_export_pdf":
                return await ExportPdf(McpEnvelope.Str(arguments, "id"), McpEnvelope.Str(arguments, "path"), McpEnvelope.Bool(arguments, "overwrite", false));
            case "belrator_tabs":
                return await ListTabs();
            case "belrator_open_note":
                return await OpenNote(McpEnvelope.Str(arguments, "id"), McpEnvelope.Bool(arguments, "newTab", false));
            case "belrator_star_note":
                return await StarNote(McpEnvelope.Str(arguments, "id"), McpEnvelope.Bool(arguments, "starred", true));
            case "belrator_lock":
                return await Lock();
            case "belrator_request_unlock":
                return await RequestUnlock(McpEnvelope.Int(arguments, "waitSeconds", 0));
            case "belrator_unlock":
                // Checked again because the catalogue only omits this tool; a client that calls
                // the name directly while unlocking is disallowed gets UNLOCK_DISABLED instead of
                // reaching Unlock.
                if (!McpBridge.AllowUnlock)
                {
                    return Fail("UNLOCK_DISABLED", "belrator_unlock is off. Prefer belrator_request_unlock, which prompts the user in Belrator and never handles the passphrase. The user can turn this on with \"Allow it to unlock my notes\" in Settings > MCP.");
                }
                return await Unlock(McpEnvelope.Str(arguments, "password"));
            case "belrator_ui_get":
            case "belrator_ui_set":
            case "belrator_screenshot":
            case "belrator_ui_invoke":
            case "belrator_ui_type_into":
            case "belrator_logs":
            case "belrator_ui_tree":
            case "belrator_ui_wait":
            case "belrator_ui_type":
            case "belrator_ui_clickables":
            case "belrator_ui_click":
                // The same defence for the debug tools: their absence from the catalogue does not
                // stop a direct call, so the flag is enforced here before DispatchUiTool is
                // reached.
                if (!McpBridge.AutomationEnabled)
                {
                    return Fail("AUTOMATION_DISABLED", toolName + " is a debug tool. Start Belrator with --test-mode or set BELRATOR_BRIDGE_AUTOMATION=1.");
                }
                return await DispatchUiTool(toolName, arguments);
            default:
                // Reached by any name outside the switch, including names that passed every gate
                // above because IsWriteTool and RequiresVaultUnlock return false for unknown
                // names.
                return Fail("UNKNOWN_TOOL", $"No tool named '{toolName}'.");
        }
    }

    // ------------------------------------------------------------------
    // UI tools (automation)
    // ------------------------------------------------------------------

    private static async Task<JObject> DispatchUiTool(string toolName, JToken arguments)
    {
        // Only reached from DispatchToolAsync after the automation flag has been checked, so no
        // handler here repeats that check.
        switch (toolName)
        {
            case "belrator_ui_tree":
                return await AutomationTools.GetTree(McpEnvelope.Bool(arguments, "properties", true));
            case "belrator_ui_clickables":
                return await AutomationTools.GetClickables(McpEnvelope.Str(arguments, "scope"), McpEnvelope.Bool(arguments, "includeHidden", false));
            case "belrator_ui_click":
                return await AutomationTools.Click(McpEnvelope.Str(arguments, "element"));
            case "belrator_ui_get":
                // An empty path is rejected here for get, set and wait; the other debug tools
                // leave argument validation to AutomationTools.
                if (string.IsNullOrWhiteSpace(McpEnvelope.Str(arguments, "path"))) return Fail("INVALID_ARGUMENT", "path is required.");
                return await AutomationTools.GetElement(McpEnvelope.Str(arguments, "target"), McpEnvelope.Str(arguments, "path"));
            case "belrator_ui_set":
                if (string.IsNullOrWhiteSpace(McpEnvelope.Str(arguments, "path"))) return Fail("INVALID_ARGUMENT", "path is required.");
                // value is passed as the raw JToken, not a string, so SetValue does the type
                // conversion. The token is null when the argument is absent or arguments itself is
                // null.
                return await AutomationTools.SetValue(McpEnvelope.Str(arguments, "target"), McpEnvelope.Str(arguments, "path"), arguments?["value"]);
            case "belrator_ui_invoke":
                return await AutomationTools.InvokeAction(McpEnvelope.Str(arguments, "target"), McpEnvelope.Str(arguments, "command"), arguments?["parameter"]);
            case "belrator_ui_wait":
                if (string.IsNullOrWhiteSpace(McpEnvelope.Str(arguments, "path"))) return Fail("INVALID_ARGUMENT", "path is required.");
                // expected stays a raw JToken for WaitFor to compare, and an absent timeoutSeconds
                // arrives as 0.
                return await AutomationTools.WaitFor(McpEnvelope.Str(arguments, "target"), McpEnvelope.Str(arguments, "path"), arguments?["expected"], McpEnvelope.Int(arguments, "timeoutSeconds", 0));
            case "belrator_ui_type":
                // The noteId may be null, which the schema describes as typing into any open page;
                // text is forwarded without a null check.
                return await AutomationTools.FindElement(McpEnvelope.Str(arguments, "noteId"), McpEnvelope.Str(arguments, "text"));
            case "belrator_ui_type_into":
                return await AutomationTools.TypeInto(McpEnvelope.Str(arguments, "element"), McpEnvelope.Str(arguments, "text"), McpEnvelope.Bool(arguments, "append", false));
            case "belrator_screenshot":
                return await AutomationTools.Screenshot(McpEnvelope.Str(arguments, "mode"), McpEnvelope.Int(arguments, "scale", 1));
            case "belrator_logs":
                return await AutomationTools.TailLog(McpEnvelope.Int(arguments, "lines", 0));
            default:
                return Fail("UNKNOWN_TOOL", $"No tool named '{toolName}'.");
        }
    }

    // ------------------------------------------------------------------
    // Status
    // ------------------------------------------------------------------

    private static async Task<JObject> Status()
    {
        // All notes are fetched even while locked, but only their count is used, and that count is
        // withheld unless unlocked.
        var notes = await NotesService().GetAll();
        var unlocked = await IsUnlocked();

        return Ok(new JObject
        {
            ["running"] = true,
            ["appVersion"] = McpBridge.GetAppVersion(),
            ["encryptionEnabled"] = SettingsEncrypted(),
            ["unlocked"] = unlocked,
            ["noteCount"] = unlocked ? (JToken)notes.Count : JValue.CreateNull(),
            ["writeEnabled"] = McpBridge.WriteEnabled,
            ["automationEnabled"] = McpBridge.AutomationEnabled,
            // Lets an agent ask in advance whether belrator_unlock will be refused, instead
            // of supplying a passphrase and being told no after the fact.
            ["unlockToolEnabled"] = McpBridge.AllowUnlock,
            ["openTabs"] = NotesPageViewModel.GetOpenInstances().Count(),
            ["foregroundNoteId"] = NotesPageViewModel.GetActiveInstance()?.GetSelectedNoteId()
        });
    }

    // ------------------------------------------------------------------
    // Reading
    // ------------------------------------------------------------------

    private static async Task<JObject> ListNotes(string category)
    {
        // Called only once the lock gate has passed, since names and categories count as protected
        // data.
        var notes = await NotesService().GetAll();
        // Null or empty means no filter. Otherwise the whole category must match, ignoring case:
        // "work" matches "Work" but not "Work/Old".
        if (!string.IsNullOrEmpty(category))
        {
            notes = notes.Where(n => string.Equals(n.Category, category, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        var arr = new JArray();
        // Most recently updated first, so recent notes lead the list.
        foreach (var note in notes.OrderByDescending(n => n.Updated))
        {
            // Metadata only; content is never loaded here, which keeps listing cheap even with
            // many encrypted notes.
            arr.Add(new JObject
            {
                ["id"] = note.Id,
                ["name"] = note.Name,
                ["category"] = note.Category ?? string.Empty,
                ["starred"] = note.IsStarred,
                ["encrypted"] = note.IsEncrypted,
                ["created"] = note.Created.ToUniversalTime().ToString("o"),
                ["updated"] = note.Updated.ToUniversalTime().ToString("o")
            });
        }

        // count is taken after filtering, so it equals the length of notes.
        return Ok(new JObject { ["count"] = arr.Count, ["notes"] = arr });
    }

    private static async Task<JObject> ReadNote(string id, string format)
    {
        // Whitespace-only ids are rejected before any service call.
        if (string.IsNullOrWhiteSpace(id)) return Fail("INVALID_ARGUMENT", "id is required.");

        // FindNote loads every note and scans for an exact id, so an unknown id costs one full
        // listing and returns NOT_FOUND.
        var note = await FindNote(id);
        if (note == null) return Fail("NOT_FOUND", $"No note with id '{id}'.");

        // Stored content, decrypted by the service; the editor buffer is consulted afterwards.
        var delta = await EncryptionService().GetContent(id);
        // Empty stored content is a real empty note when the note is unencrypted. On an encrypted
        // note it is treated as a failed decrypt, and this happens even if an editor buffer
        // exists.
        if (string.IsNullOrEmpty(delta) && note.IsEncrypted)
        {
            return Fail("DECRYPT_FAILED", "The note is encrypted and could not be decrypted.");
        }

        // Normalised to lower case and echoed back in the response, so "Markdown" and "markdown"
        // behave alike; an empty format becomes the default "markdown".
        format = string.IsNullOrEmpty(format) ? "markdown" : format.ToLowerInvariant();

        // An unsaved editor buffer is the truth the user is looking at, so it wins.
        var editor = await InternalUnsaved(id);
        // The buffer replaces the stored delta entirely, not merged.
        if (editor != null) delta = editor;

        // The converter receives the possibly unrecognised format string as is; what an unknown
        // format produces is decided there.
        var converted = DeltaMarkdownConverter.ConvertDelta(delta, format);

        // Caps the converted text, not the stored delta. A 250,000-character Markdown result
        // returns its first 200,000 characters with truncated set to true.
        const int maxChars = 200_000;
        var truncated = converted.Length > maxChars;
        if (truncated) converted = converted.Substring(0, maxChars);

        var body = new JObject
        {
            ["id"] = note.Id,
            ["name"] = note.Name,
            ["category"] = note.Category ?? string.Empty,
            ["updated"] = note.Updated.ToUniversalTime().ToString("o"),
            ["format"] = format,
            ["content"] = converted,
            ["hasUnsavedEditorChanges"] = editor != null
        };
        // Added only when cutting happened; an untruncated response has no truncated key at all.
        if (truncated) body["truncated"] = true;

        return Ok(body);
    }

    private static async Task<JObject> SearchNotes(string query)
    {
        // An empty query is refused before any note is decrypted.
        if (string.IsNullOrWhiteSpace(query)) return Fail("INVALID_ARGUMENT", "query is required.");

        // The service finds the hits; each hit carries the note and its match count.
        var hits = await EncryptionService().SearchNotes(query);

        var results = new JArray();
        // Best matches first, by number of occurrences.
        foreach (var hit in hits.OrderByDescending(h => h.MatchCount))
        {
            // The note is decrypted only to cut a snippet; its full text is not returned.
            var delta = DeltaMarkdownConverter.TryParseDelta(await EncryptionService().GetContent(hit.Note.Id));
            var text = delta == null ? string.Empty : DeltaMarkdownConverter.DeltaToPlainText(delta);

            results.Add(new JObject
            {
                ["id"] = hit.Note.Id,
                ["name"] = hit.Note.Name,
                ["category"] = hit.Note.Category ?? string.Empty,
                ["matches"] = hit.MatchCount,
                ["updated"] = hit.Note.Updated.ToUniversalTime().ToString("o"),
                ["snippet"] = Snippet(text, query, 90)
            });
        }

        return Ok(new JObject { ["query"] = query, ["count"] = results.Count, ["results"] = results });
    }

    /// <summary>
    /// Text around the first match of <paramref name="query"/>, or the start of the text
    /// when there is no match.
    /// </summary>
    private static string Snippet(string text, string query, int radius)
    {
        // Covers notes with no text and hits whose content could not be parsed.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Case-insensitive, to agree with the tool's description. Only the first occurrence is
        // used.
        var index = text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            // No literal match in the plain text: return the first 180 characters (radius twice)
            // plus "...", or the whole text when it is 180 or shorter.
            return text.Length > radius * 2 ? text.Substring(0, radius * 2) + "..." : text;
        }

        // Example: text of 500 characters, match "apple" at 300, radius 90. Start is 210 and end
        // is 395, both inside the text, so the result is "..." + 185 characters + "...".
        var start = Math.Max(0, index - radius);
        var end = Math.Min(text.Length, index + query.Length + radius);
        // Newlines become spaces so a multi-line excerpt reads as one line.
        var excerpt = text.Substring(start, end - start).Replace('\n', ' ').Trim();
        // An ellipsis is added only on a side where text was cut: a match at index 10 gives start
        // 0 and no leading "...".
        return (start > 0 ? "..." : string.Empty) + excerpt + (end < text.Length ? "..." : string.Empty);
    }

    // ------------------------------------------------------------------
    // Writing
    // ------------------------------------------------------------------

    /// <summary>
    /// Append or replace through the encryption service the editor itself uses, so the note
    /// is encrypted and stored exactly as a manual save would.
    /// </summary>
    private static async Task<JObject> Write(string id, string content, string format, bool append)
    {
        // Both tools share this path; append names its body "text" and replace names it "content",
        // which the next message reflects.
        if (string.IsNullOrWhiteSpace(id)) return Fail("INVALID_ARGUMENT", "id is required.");
        // Only null is rejected. An empty string is accepted, so replace with "" blanks the note,
        // and append adds whatever the converters produce for empty input.
        if (content == null) return Fail("INVALID_ARGUMENT", append ? "text is required." : "content is required.");

        var note = await FindNote(id);
        if (note == null) return Fail("NOT_FOUND", $"No note with id '{id}'.");

        // Empty or null becomes "markdown" and anything else is lower-cased, so "Text" and "text"
        // choose the same branch below.
        format = string.IsNullOrEmpty(format) ? "markdown" : format.ToLowerInvariant();

        // An unsaved editor buffer is what the user is looking at, so the write builds on it.
        var unsaved = await InternalUnsaved(id);
        // The base is the unsaved buffer when one exists, otherwise the stored content. Append
        // builds on it, and both modes measure it.
        var current = unsaved ?? await EncryptionService().GetContent(id);
        // Measured on the base actually replaced or extended, so charsBefore reflects what the
        // user last saw.
        var charsBefore = DeltaMarkdownConverter.MeasureTextLength(current);

        string delta;
        if (append)
        {
            // Decode new content in the model's format, but append it onto the existing
            // delta at the Quill level. Re-encoding the whole note would silently drop
            // anything the Markdown converter does not recognise.
            var addition = string.Equals(format, "markdown", StringComparison.OrdinalIgnoreCase)
                ? DeltaMarkdownConverter.MarkdownToDelta(content)
                : DeltaMarkdownConverter.PlainTextToDelta(content);

            // The new ops are joined onto the existing delta, so existing formatting passes
            // through without being converted to Markdown and back.
            delta = DeltaMarkdownConverter.MergeDeltas(current, addition);
        }
        else
        {
            if (string.Equals(format, "delta", StringComparison.OrdinalIgnoreCase))
            {
                // Raw delta is only checked to parse; its content is not validated further.
                if (DeltaMarkdownConverter.TryParseDelta(content) == null)
                {
                    return Fail("INVALID_ARGUMENT", "format 'delta' requires valid Quill Delta JSON.");
                }
                // Stored as the caller's exact string, not re-serialised.
                delta = content;
            }
            else
            {
                // "text" uses plain conversion and every other value goes through Markdown, so an
                // unexpected format such as "html" is treated as Markdown.
                delta = DeltaMarkdownConverter.SerializeDelta(string.Equals(format, "text", StringComparison.OrdinalIgnoreCase)
                    ? DeltaMarkdownConverter.PlainTextToDelta(content)
                    : DeltaMarkdownConverter.MarkdownToDelta(content));
            }
        }

        // adoptedUnsavedEdits reports whether the base came from the editor buffer, meaning those
        // unsaved edits are now saved as part of this write.
        return await BroadcastContent(id, note.Name, delta, append ? "append" : "replace", format, charsBefore, unsaved != null);
    }

    /// <summary>
    /// Save <paramref name="delta"/> for a note, refresh an open editor and notify other
    /// view models that the content changed.
    /// </summary>
    private static async Task<JObject> BroadcastContent(string id, string name, string delta, string mode, string format, int charsBefore, bool adoptedUnsavedEdits)
    {
        // Saving comes first, so storage already holds the new content when the editor refresh and
        // the notification run.
        await EncryptionService().SetContent(id, delta);

        // Reported back so the caller can tell whether an open editor now shows the change.
        var editorRefreshed = await RefreshEditor(id);

        // Tagged with this class's fixed sender id, so receivers can tell the update came from the
        // bridge and not from a dialog of their own.
        await TriggerService().Push(new NoteContentUpdated
        {
            NoteId = id,
            SenderDialogId = AutomationDialogId
        });

        return Ok(new JObject
        {
            ["id"] = id,
            ["name"] = name,
            ["mode"] = mode,
            ["format"] = format,
            ["charsBefore"] = charsBefore,
            ["charsAfter"] = DeltaMarkdownConverter.MeasureTextLength(delta),
            ["adoptedUnsavedEdits"] = adoptedUnsavedEdits,
            ["editorRefreshed"] = editorRefreshed
        });
    }

    // ------------------------------------------------------------------
    // Images
    // ------------------------------------------------------------------

    /// <summary>
    /// Embed an image from disk into an existing note.
    ///
    /// Reads the file in-process rather than taking base64 as an argument, and embeds it
    /// as a data URI in an <c>image</c> insert.
    /// </summary>
    private static async Task<JObject> InsertImage(string id, string path, string caption)
    {
        // Both arguments are checked before the note lookup, so a malformed call costs no service
        // round trip.
        if (string.IsNullOrWhiteSpace(id)) return Fail("INVALID_ARGUMENT", "id is required.");
        if (string.IsNullOrWhiteSpace(path)) return Fail("INVALID_ARGUMENT", "path is required.");

        var note = await FindNote(id);
        if (note == null) return Fail("NOT_FOUND", $"No note with id '{id}'.");

        // Surrounding whitespace goes first, then quotes, so an input of "\"C:\\pics\\a.png\" "
        // becomes C:\pics\a.png.
        path = path.Trim().Trim('"');
        // Relative paths are refused rather than resolved against the process's working directory.
        if (!Path.IsPathRooted(path)) return Fail("INVALID_ARGUMENT", $"path must be absolute, so it does not depend on where Belrator happens to be running from. Got '{path}'.");
        if (!File.Exists(path)) return Fail("NOT_FOUND", $"No file at '{path}'.");

        // The type comes from the extension alone; the file's bytes are not inspected.
        var mime = ImageMimeType(Path.GetExtension(path));
        if (mime == null)
        {
            return Fail("INVALID_ARGUMENT", $"'{Path.GetExtension(path)}' is not an image type Belrator can embed. Use PNG, JPEG, GIF, WebP, BMP or SVG.");
        }

        // 10 MiB, which is 10,485,760 bytes.
        const long maxBytes = 10L * 1024 * 1024;

        byte[] bytes;
        try
        {
            var info = new FileInfo(path);
            if (info.Length > maxBytes)
            {
                // Sizes are shown in whole megabytes by integer division: a 15,000,000-byte file
                // reports 14 MB.
                return Fail("TOO_LARGE", $"'{path}' is {info.Length / (1024 * 1024)} MB. The limit is {maxBytes / (1024 * 1024)} MB, because the image is stored inside the note itself. Shrink it first.");
            }
            // The size check comes first, so an oversized file is never loaded into memory.
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception e)
        {
            // Any read failure, including a file removed after the existence check, becomes a
            // FAILED result instead of an exception escaping to the bridge.
            return Fail("FAILED", $"Could not read '{path}': {e.Message}");
        }

        // Base64 grows the data by four thirds: a 3,000-byte PNG becomes 4,000 characters, plus
        // the 22-character prefix, for 4,022 stored.
        var dataUri = $"data:{mime};base64,{Convert.ToBase64String(bytes)}";

        var ops = new JArray();
        // An image embed is an insert whose value is an object, not a string.
        ops.Add(new JObject { ["insert"] = new JObject { ["image"] = dataUri } });
        // The newline closes the line holding the image, so the caption, or later text, starts on
        // its own line.
        ops.Add(new JObject { ["insert"] = "\n" });

        if (!string.IsNullOrWhiteSpace(caption))
        {
            // Trailing newlines are trimmed and exactly one is added, so the caption ends its
            // paragraph however the caller terminated it.
            ops.Add(new JObject { ["insert"] = caption.TrimEnd('\n') + "\n" });
        }

        // The same base selection as Write: the unsaved editor buffer if present, otherwise
        // storage.
        var unsaved = await InternalUnsaved(id);
        var current = unsaved ?? await EncryptionService().GetContent(id);
        var charsBefore = DeltaMarkdownConverter.MeasureTextLength(current);

        // Always an append; "image" is reported as the format so the response says what kind of
        // addition was made.
        var result = await BroadcastContent(id, note.Name, DeltaMarkdownConverter.MergeDeltas(current, ops), "append", "image", charsBefore, unsaved != null);
        // Added to the object BroadcastContent returned, after the save has already happened.
        result["file"] = path;
        result["bytes"] = bytes.Length;
        // Characters of the data URI, which is the size the image adds to the note, as opposed to
        // bytes on disk.
        result["storedBytes"] = dataUri.Length;
        return result;
    }

    /// <summary>Image media type from a file extension, or null if Quill won't embed it.</summary>
    private static string ImageMimeType(string extension)
    {
        // A null extension becomes empty and falls to default. Lower-casing means ".PNG" and
        // ".Jpeg" map like their lower-case forms.
        switch ((extension ?? string.Empty).ToLowerInvariant())
        {
            case ".png": return "image/png";
            case ".jpg":
            case ".jpeg": return "image/jpeg";
            case ".gif": return "image/gif";
            case ".webp": return "image/webp";
            case ".bmp": return "image/bmp";
            case ".svg": return "image/svg+xml";
            // Any other extension, including none, gives null, which InsertImage turns into
            // INVALID_ARGUMENT.
            default: return null;
        }
    }

    // ------------------------------------------------------------------
    // Export
    // ------------------------------------------------------------------

    /// <summary>
    /// Turn a caller-supplied destination into an absolute <c>.pdf</c> path.
    ///
    /// Accepts either an explicit <c>.pdf</c> path or a folder, in which case the note's
    /// own name, sanitised, is the file name.
    /// </summary>
    private static string ResolvePdfDestination(string path, string noteName)
    {
        // Same trimming as InsertImage: whitespace, then surrounding quotes.
        path = path.Trim().Trim('"');

        if (!Path.IsPathRooted(path))
        {
            // Thrown rather than returned as a Fail result; the message is written so it can be
            // shown to the caller as is.
            throw new Exception($"path must be absolute, so it does not depend on where Belrator happens to be running from. Got '{path}'.");
        }

        // A path ending in ".pdf" in any case is used as the file. Otherwise it is treated as a
        // folder: C:\Exports with note "Q3: plan?" gives C:\Exports\Q3_ plan_.pdf. GetFullPath
        // also collapses segments such as "..".
        return Path.GetFullPath(path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? path : Path.Combine(path, SanitiseFileName(noteName)));
    }

    private static string SanitiseFileName(string name)
    {
        // A null name is treated as empty and falls through to the "note" fallback below.
        var sanitized = (name ?? string.Empty).Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            // Each character the platform forbids in file names becomes an underscore, so a colon
            // or question mark cannot break the path.
            sanitized = sanitized.Replace(c, '_');
        }

        // Trailing dots and spaces are removed because Windows does not keep them at the end of a
        // file name.
        sanitized = sanitized.TrimEnd('.', ' ');
        if (sanitized.Length > 100)
        {
            // Capped at 100 characters, then trimmed again, since the cut can expose new trailing
            // dots or spaces.
            sanitized = sanitized.Substring(0, 100).TrimEnd('.', ' ');
        }

        // A name that sanitises to nothing, such as "...", yields "note.pdf".
        return (sanitized.Length == 0 ? "note" : sanitized) + ".pdf";
    }

    /// <summary>
    /// Waits up to two seconds for a file to exist with content, returning its size, or 0.
    /// </summary>
    private static async Task<long> WaitForFileSize(string path)
    {
        // Twenty tries with 100 ms between them, about two seconds in all.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                var info = new FileInfo(path);
                // A zero-byte file counts as not ready, so a file still being created is waited
                // on.
                if (info.Exists && info.Length > 0)
                {
                    return info.Length;
                }
            }
            catch (Exception)
            {
            }

            await Task.Delay(100);
        }

        // Zero means the file never appeared with content within the wait.
        return 0;
    }

    // ------------------------------------------------------------------
    // Unlock
    // ------------------------------------------------------------------

    private static JObject UnlockFailed(string message)
    {
        // Every failure raises the count and restarts the backoff clock from now.
        unlockFailures++;
        lastUnlockFailure = DateTime.UtcNow;
        return Fail("UNLOCK_FAILED", message);
    }

    /// <summary>
    /// Seconds still to wait before another unlock attempt, doubling per failure up to 16.
    /// </summary>
    private static int UnlockBackoffSeconds()
    {
        // No recorded failures means no wait.
        if (unlockFailures <= 0)
        {
            return 0;
        }

        // Waits 2, 4, 8 seconds after one, two and three failures, and 16 from the fourth on. The
        // inner Min keeps the shift count at 10 or less, so the shifted value cannot wrap to a
        // negative number that Min(16, …) would then return.
        var wait = Math.Min(16, 1 << Math.Min(unlockFailures, 10));
        // Seconds since the last failure, as a fraction.
        var elapsed = (DateTime.UtcNow - lastUnlockFailure).TotalSeconds;
        // Written as not greater-or-equal, so any elapsed time short of the wait, including a
        // negative one if the clock moved back, still counts as waiting.
        if (!(elapsed >= wait))
        {
            // Rounded up so a wait is never reported as 0 while time remains: wait 4 and elapsed
            // 1.3 gives 2.7, reported as 3.
            return (int)Math.Ceiling(wait - elapsed);
        }

        return 0;
    }

    private static async Task<bool> IsUnlocked()
    {
        // Without note encryption there is no vault to lock, so the answer is always unlocked.
        if (!SettingsEncrypted())
        {
            return true;
        }

        try
        {
            // The encryption service decides whether its key is currently available.
            return await EncryptionService().IsVaultUnlocked();
        }
        catch (Exception)
        {
            // Any error reads as locked, so a failure to check closes the gate rather than opening
            // it.
            return false;
        }
    }

    private static async Task<JToken> ValueIfUnlocked(string value)
    {
        // Yields the value as a JSON string while unlocked, and JSON null otherwise.
        return await IsUnlocked() ? (JToken)value : JValue.CreateNull();
    }

    private static bool SettingsEncrypted()
    {
        try
        {
            // Read from the settings service on every call, so a change to the encryption setting
            // takes effect on the next check.
            return ContainerService.GetContainer().Resolve<ISettingService>().GetSettings<SettingsEncryption>().IsEnabled;
        }
        catch (Exception)
        {
            // If the settings cannot be read this returns false, which IsUnlocked in turn reports
            // as unlocked.
            return false;
        }
    }

    // ------------------------------------------------------------------
    // Services
    // ------------------------------------------------------------------

    private static INotesRequestsService NotesService()
    {
        // Resolved from the container on every call rather than cached, so each handler uses
        // whatever registration is current.
        return ContainerService.GetContainer().Resolve<INotesRequestsService>();
    }

    private static INoteEncryptionRequestsService EncryptionService()
    {
        return ContainerService.GetContainer().Resolve<INoteEncryptionRequestsService>();
    }

    private static ITriggerService TriggerService()
    {
        return ContainerService.GetContainer().Resolve<ITriggerService>();
    }

    private static async Task<NoteItem> FindNote(string id)
    {
        // Loads the full note list for each lookup; there is no lookup by id.
        var notes = await NotesService().GetAll();
        // Exact, case-sensitive id match; returns null when nothing matches, which callers turn
        // into NOT_FOUND.
        return notes.FirstOrDefault(n => n.Id == id);
    }

    // ------------------------------------------------------------------
    // Envelope and schema helpers
    // ------------------------------------------------------------------

    private static JObject Ok(JObject body)
    {
        // All successful responses go through McpEnvelope, so every handler returns one shape.
        return McpEnvelope.Ok(body);
    }

    private static JObject Fail(string code, string message)
    {
        // Pairs a stable machine-readable code, such as LOCKED or NOT_FOUND, with a human-readable
        // message.
        return McpEnvelope.Fail(code, message);
    }

    private static JObject Define(string name, string description, JObject properties, string[] required = null)
    {
        var schema = new JObject
        {
            ["type"] = "object",
            ["properties"] = properties
        };
        // "required" is always emitted, as an empty array when none is given, so every tool's
        // schema has the same shape.
        schema["required"] = new JArray(required ?? new string[0]);

        return new JObject
        {
            ["name"] = name,
            ["description"] = description,
            ["inputSchema"] = schema
        };
    }

    private static JObject Props(params JProperty[] properties)
    {
        // Builds the schema's properties object from the given property definitions; a call with
        // no arguments yields {}.
        return new JObject(properties.Cast<object>().ToArray());
    }

    private static JProperty P(string name, string type, string description)
    {
        // Each argument schema holds only a JSON type name and a description; defaults and ranges
        // appear only in the description text.
        return new JProperty(name, new JObject
        {
            ["type"] = type,
            ["description"] = description
        });
    }
}
