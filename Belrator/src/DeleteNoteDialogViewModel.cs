using System;
using System.Windows.Input;
using Ixvanix.Common.Localization;
using NeatView.ViewModels;

/// <summary>
/// ViewModel for the "Are you sure you want to delete this note?" dialog.
/// Shows the note name, category, and last edited time with Delete / Cancel buttons.
/// </summary>
internal sealed class DeleteNoteDialogViewModel: DialogViewModel<Views.DeleteNoteDialog> {
    private readonly string mNoteName;
    private readonly string mCategory;
    private readonly DateTime mUpdated;

    public DeleteNoteDialogViewModel(Ixvanix.App.ViewModels.Notes.NoteViewModel aNote) {
        mNoteName = aNote.Name;
        mCategory = aNote.Category;
        mUpdated = aNote.Updated;
    }

    /// <summary>
    /// Dialog title.
    /// </summary>
    public override string Title { get { return Loc.Get("Dialogs.DeleteNote.Title"); } }

    /// <summary>
    /// Escape key cancels the dialog.
    /// </summary>
    protected override System.Windows.Input.ICommand EscCommand {
        // Escape takes the same path as Cancel and closes with false.
        get { return CancelCommand; }
    }

    /// <summary>
    /// Focus is considered inside the dialog when a child element has focus.
    /// </summary>
    protected override bool IsFocused() {
        // Checks focus within the dialog rather than on the dialog element itself, so focus on the
        // Delete button still counts as inside.
        return base.Dialog.IsKeyboardFocusWithin;
    }

    /// <summary>
    /// Name of the note being deleted.
    /// </summary>
    public string NoteName { get { return mNoteName; } }

    /// <summary>
    /// Category; null or empty for uncategorized.
    /// </summary>
    public string Category { get { return mCategory; } }

    /// <summary>
    /// Whether the note has a category.
    /// </summary>
    public bool HasCategory { get { return !string.IsNullOrWhiteSpace(Category); } }

    /// <summary>
    /// Last update time of the note.
    /// </summary>
    public DateTime Updated { get { return mUpdated; } }

    /// <summary>
    /// Formatted "Last edited" text using current culture.
    /// </summary>
    public string LastEditedText {
        get {
            // "g" is the short date plus short time in the current culture.
            return Loc.Get("Dialogs.DeleteNote.LastEdited", Updated.ToString("g"));
        }
    }

    /// <summary>
    /// Confirms deletion and closes the dialog with true.
    /// </summary>
    public ICommand ConfirmCommand { get { return new NeatView.Misc.DelegateCommand(Confirm); } }

    /// <summary>
    /// Cancels and closes the dialog with false.
    /// </summary>
    public ICommand CancelCommand { get { return new NeatView.Misc.DelegateCommand(Cancel); } }

    /// <summary>
    /// Focuses the delete button after the dialog is loaded.
    /// </summary>
    protected override System.Threading.Tasks.Task OnLoaded() {
        // Deferred through GuiUtils so the button is focused once the dialog has loaded.
        NeatView.Misc.GuiUtils.Invoke(FocusDeleteButton, true);
        return base.OnLoaded();
    }

    private void Confirm() { base.CloseDialog(true); }
    private void Cancel() { base.CloseDialog(false); }
    private void FocusDeleteButton() { base.Dialog.DeleteButton.Focus(); }
}
