/*
 * View model for a modal dialog that creates or renames a note or, in a second mode, picks a
 * category when saving a session. The first constructor handles create and rename, depending on
 * whether a note is passed. The second constructor turns on save-session mode, with a preset name
 * and a suggested category. Categories appear as one list: two fixed entries, a separator, then
 * the supplied names. ResultName and ResultCategory turn the selection back into a name, an empty
 * string or the typed new category. Setters rerun validation and requery commands, so Confirm's
 * enabled state tracks Validate, and Confirm and Cancel close the dialog with true or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Ixvanix.App.ViewModels.Notes;
using Ixvanix.Common.Localization;
using GalaSoft.MvvmLight;
using NeatView.Misc;
using NeatView.ViewModels;
using Views;

internal sealed class NoteEditDialogViewModel : DialogViewModel<CreateRenameDialog>
{
    /// <summary>
    /// Keys of the fixed list entries; their shown text comes from localization, and ResultCategory
    /// maps these keys back to plain values.
    /// </summary>
    private const string CategoryNoCategory = "No category";
    private const string CategoryCreateNew = "Create new category";
    private const string CategorySeparator = "-";

    /// <summary>
    /// Names of fields the user or constructor has edited; ValidateFields reports errors only for
    /// these, so a fresh create dialog opens without error marks.
    /// </summary>
    private readonly HashSet<string> _touchedFields = new HashSet<string>();
    private readonly NoteViewModel _note;
    private readonly bool _saveSessionMode;
    private readonly string _warning;
    private readonly List<KeyDisplayPair> _categories;
    private string _name;
    private string _category;
    private string _newCategoryName;

    public NoteEditDialogViewModel(NotesPageViewModel owner, NoteViewModel note = null, IEnumerable<string> categories = null)
    {
        _note = note;

        var categoryList = categories?.ToList();
        _categories = BuildCategories(categoryList);

        if (note != null)
        {
            _name = note.Name;
            var category = note.Category;

            // A category absent from the supplied list falls back to No category, e.g. note
            // category "Work" with list ["Home"], or any category when the list is null.
            _category = string.IsNullOrEmpty(category)
                ? CategoryNoCategory
                : categoryList?.Contains(category) == true
                    ? category
                    : CategoryNoCategory;

            // Rename starts with Name marked as touched, so an existing blank name is flagged at
            // once.
            _touchedFields.Add(nameof(Name));
            ValidateFields();
        }
        else
        {
            _category = CategoryNoCategory;
        }
    }

    public NoteEditDialogViewModel(string name, string category, IEnumerable<string> categories, string warning)
    {
        _saveSessionMode = true;
        _name = name;
        _warning = warning;
        var categoryList = categories?.ToList() ?? new List<string>();
        _categories = BuildCategories(categoryList);

        // Exact, case-sensitive match; otherwise a non-blank value becomes trimmed new-category
        // text, e.g. " Trips " not in the list gives Create new with "Trips", and a
        // whitespace-only value gives No category.
        var match = string.IsNullOrWhiteSpace(category) ? null : categoryList.FirstOrDefault(c => c == category);
        if (match != null)
        {
            _category = match;
        }
        else if (!string.IsNullOrWhiteSpace(category))
        {
            _category = CategoryCreateNew;
            _newCategoryName = category.Trim();
        }
        else
        {
            _category = CategoryNoCategory;
        }
    }

    private static List<KeyDisplayPair> BuildCategories(List<string> categories)
    {
        var list = new List<KeyDisplayPair>
        {
            new KeyDisplayPair(CategoryNoCategory, Loc.Get("Dialogs.Notes.NoCategory.Display")),
            new KeyDisplayPair(CategoryCreateNew, Loc.Get("Dialogs.Notes.CreateNewCategory.Display"))
        };

        // The separator is added only when there are real categories; with none, the list holds
        // just the two fixed entries.
        if (categories?.Count > 0)
        {
            list.Add(new KeyDisplayPair(CategorySeparator, CategorySeparator));
            list.AddRange(categories.Select(x => new KeyDisplayPair(x, x)));
        }

        return list;
    }

    public override string Title
    {
        get
        {
            if (_saveSessionMode)
            {
                return Loc.Get("Notes.Session.Save");
            }
            return _note != null ? Loc.Get("Dialogs.Notes.RenameNote.Title") : Loc.Get("Dialogs.Notes.CreateNote.Title");
        }
    }

    public string SubmitButtonName
    {
        get
        {
            if (_saveSessionMode)
            {
                return Loc.Get("Notes.Session.Add.Button");
            }
            return _note != null ? Loc.Get("Dialogs.Notes.Rename.Button") : Loc.Get("Dialogs.Notes.Create.Button");
        }
    }

    public bool IsNameVisible => !_saveSessionMode;

    public string Warning => _warning;

    public bool HasWarning => !string.IsNullOrEmpty(Warning);

    protected override ICommand EscCommand => CancelCommand;

    protected override bool IsFocused()
    {
        return Dialog.IsKeyboardFocusWithin;
    }

    /// <summary>
    /// A new command is built on each read; its CanExecute is Validate, re-evaluated whenever the
    /// setters raise InvalidateRequerySuggested.
    /// </summary>
    public ICommand ConfirmCommand => new DelegateCommand(Confirm, Validate);

    public ICommand CancelCommand => new DelegateCommand(Cancel);

    public List<KeyDisplayPair> Categories => _categories;

    public string Name
    {
        get => _name;
        set
        {
            _name = value;
            RaisePropertyChanged(() => Name);
            _touchedFields.Add(nameof(Name));
            ValidateFields();
            // Requests a command requery so the Confirm button's enabled state follows the new
            // name.
            GuiUtils.Invoke(CommandManager.InvalidateRequerySuggested, true);
        }
    }

    public string SelectedCategory
    {
        get => _category;
        set
        {
            // Choosing the separator is ignored: _category keeps its old value and no change is
            // raised.
            if (value == CategorySeparator)
            {
                return;
            }

            _category = value;
            RaisePropertyChanged(() => SelectedCategory);
            RaisePropertyChanged(() => IsNewCategoryVisible);
            // Switching category drops any stale new-category error; ValidateFields re-adds it
            // only if Create new is still chosen and that field was touched.
            ClearErrors(nameof(NewCategoryName));
            ValidateFields();
            GuiUtils.Invoke(CommandManager.InvalidateRequerySuggested, true);
        }
    }

    public bool IsNewCategoryVisible => string.Equals(SelectedCategory, CategoryCreateNew);

    public string NewCategoryName
    {
        get => _newCategoryName;
        set
        {
            _newCategoryName = value;
            RaisePropertyChanged(() => NewCategoryName);
            _touchedFields.Add(nameof(NewCategoryName));
            ValidateFields();
            GuiUtils.Invoke(CommandManager.InvalidateRequerySuggested, true);
        }
    }

    public string ResultName => _name;

    public string ResultCategory
    {
        get
        {
            if (string.Equals(SelectedCategory, CategoryCreateNew))
            {
                // Returned as typed, without trimming; only the value prefilled by the
                // save-session constructor is trimmed.
                return NewCategoryName;
            }

            // No category maps to an empty string; any other key is a real category name.
            return string.Equals(SelectedCategory, CategoryNoCategory) ? string.Empty : SelectedCategory;
        }
    }

    /// <summary>
    /// The name is required only outside save-session mode, where the name field is shown;
    /// new-category text is required only when Create new is selected, and whitespace fails both
    /// checks.
    /// </summary>
    private bool Validate()
    {
        if (!_saveSessionMode)
        {
            if (string.IsNullOrWhiteSpace(_name))
            {
                return false;
            }
        }

        if (IsNewCategoryVisible && string.IsNullOrWhiteSpace(_newCategoryName))
        {
            return false;
        }

        return true;
    }

    protected override Task OnLoaded()
    {
        GuiUtils.Invoke(FocusAppropriateField, true);
        return base.OnLoaded();
    }

    /// <summary>
    /// Updates only the shown errors; whether Confirm is enabled is decided separately by Validate.
    /// </summary>
    private void ValidateFields()
    {
        // Name
        if (_touchedFields.Contains(nameof(Name)))
        {
            if (string.IsNullOrWhiteSpace(_name))
            {
                AddError(nameof(Name), Loc.Get("Dialogs.Notes.Validation.NameRequired"));
            }
            else
            {
                ClearErrors(nameof(Name));
            }
        }

        // New category name (only matters when the user picked "Create new category")
        if (_touchedFields.Contains(nameof(NewCategoryName)) && IsNewCategoryVisible)
        {
            if (string.IsNullOrWhiteSpace(_newCategoryName))
            {
                AddError(nameof(NewCategoryName), Loc.Get("Dialogs.Notes.Validation.CategoryRequired"));
            }
            else
            {
                ClearErrors(nameof(NewCategoryName));
            }
        }
    }

    private void Confirm()
    {
        CloseDialog(true);
    }

    private void Cancel()
    {
        CloseDialog(false);
    }

    /// <summary>
    /// In save-session mode the name is hidden, so the category combo gets focus; otherwise the
    /// whole name is selected, so typing replaces it.
    /// </summary>
    private void FocusAppropriateField()
    {
        if (_saveSessionMode)
        {
            Dialog.categoryComboBox.Focus();
            return;
        }
        Dialog.nameTextBox.Focus();
        Dialog.nameTextBox.SelectAll();
    }
}
