/*
 * Shows a note's name with its created and updated times in a dialog. The values are read once
 * from the note when the dialog is built, and Esc closes the dialog the same way as its close
 * command.
 */
using System;
using System.Windows.Input;
using Ixvanix.App.ViewModels.Notes;
using NeatView.ViewModels;
using Ixvanix.Common.Localization;

// ─── NoteInfoDialog ── note info dialog ──
internal sealed class NoteInfoDialog : DialogViewModel<Views.NoteInfoDialogView> {
    private readonly string name;
    private readonly DateTime created;
    private readonly DateTime updated;

    /// <summary>
    /// The values are copied here, so later changes to the note don't alter what an open dialog
    /// shows.
    /// </summary>
    public NoteInfoDialog(NoteViewModel note) {
        created = note.Created;
        updated = note.Updated;
        name = note.Name;
    }

    public override string Title => Loc.Get("Dialogs.NoteInfo.Title");

    protected override ICommand? EscCommand => CloseCommand;

    protected override bool IsFocused() => Dialog.IsKeyboardFocusWithin;

    public string NoteName => name;
    public DateTime Created => created;
    public DateTime Updated => updated;
}
