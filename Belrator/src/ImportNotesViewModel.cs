/*
 * Drives a dialog that previews the notes stored in an export file and then either imports the
 * checked ones or opens them in tabs without saving. On load it takes either items handed in by
 * the caller or a file path, and it reads the file from the start when the user browses. Reading a
 * file checks whether it is encrypted, asks for a password if so, then fetches the preview and
 * fills the category choices. Each preview row carries its list index as its Id, so the Notes rows
 * and previewItems must be replaced together. ImportedCount stays null until an import succeeds,
 * which switches the dialog from pending to done.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Ixvanix.Common;
using Ixvanix.Common.Helpers;
using Ixvanix.Common.Localization;
using Ixvanix.Models.Models;
using Ixvanix.Models.Models.Misc;
using Ixvanix.Models.Settings;
using Ixvanix.Requests.Requests;
using GalaSoft.MvvmLight;
using Microsoft.Win32;
using NeatView.Controls;
using NeatView.Controls.TabsControl;
using NeatView.Misc;
using NeatView.ViewModels;
using Views;

internal sealed class ImportNotesViewModel : DialogViewModel<ImportNotesDialog>
{
    private string selectedFilePath;
    private string password;
    private bool isBusy;
    private bool isPreviewLoaded;
    private bool isProtectionLost;
    private int? importedCount;
    private CategoryOption selectedCategory;
    /// <summary>
    /// Preview items in load order; a row's Id is the index into this list, so GetSelectedItems
    /// depends on both being rebuilt together.
    /// </summary>
    private List<NoteExportItem> previewItems = new List<NoteExportItem>();
    private readonly ObservableCollection<CategoryOption> categories = new ObservableCollection<CategoryOption>();
    private readonly ObservableCollection<UiMessage> messages = new ObservableCollection<UiMessage>();
    private readonly ObservableCollection<SelectableItem> notes = new ObservableCollection<SelectableItem>();
    /// <summary>
    /// When non-null, OnLoaded shows these items directly instead of reading SelectedFilePath.
    /// </summary>
    private readonly List<NoteExportItem> presetItems;
    private INotesRequestsService notesRequestsService;
    private ISettingService settingService;

    public ImportNotesViewModel(string presetFilePath = null)
    {
        selectedFilePath = presetFilePath;
    }

    /// <summary>
    /// Used when the items are already read; presetItemsEncrypted marks the source as encrypted so
    /// IsProtectionLost can warn.
    /// </summary>
    public ImportNotesViewModel(string presetFilePath, string presetPassword, List<NoteExportItem> presetItems, bool presetItemsEncrypted)
    {
        selectedFilePath = presetFilePath;
        password = presetPassword;
        this.presetItems = presetItems;
        isProtectionLost = presetItemsEncrypted;
    }
    public override string Title => Loc.Get("Dialogs.ImportNotes.Title");
    public override object Icon => FlatIcon.Get("ImportNotesIcon");
    public INotesRequestsService NotesRequestsService { get => notesRequestsService; set => notesRequestsService = value; }
    public ISettingService SettingService { get => settingService; set => settingService = value; }
    public ObservableCollection<CategoryOption> Categories => categories;
    public CategoryOption SelectedCategory { get => selectedCategory; set { selectedCategory = value; RaisePropertyChanged(() => SelectedCategory); } }
    public bool HasCategoryChoice => categories.Count > 1;
    /// <summary>
    /// True only when the source was encrypted and encryption is turned off in settings, so the
    /// imported notes would be stored unprotected.
    /// </summary>
    public bool IsProtectionLost => isProtectionLost && !SettingService.GetSettings<SettingsEncryption>().IsEnabled;
    public ObservableCollection<UiMessage> Messages => messages;
    public ObservableCollection<SelectableItem> Notes => notes;
    public bool IsBusy { get => isBusy; private set { isBusy = value; RaisePropertyChanged(() => IsBusy); } }
    public string SelectedFilePath { get => selectedFilePath; private set { selectedFilePath = value; RaisePropertyChanged(() => SelectedFilePath); RaisePropertyChanged(() => IsFileSelected); } }
    public bool IsFileSelected => !string.IsNullOrEmpty(selectedFilePath);
    /// <summary>
    /// Also notifies IsImportPending, because bindings that depend on it must refresh when the
    /// preview changes.
    /// </summary>
    public bool IsPreviewLoaded { get => isPreviewLoaded; private set { isPreviewLoaded = value; RaisePropertyChanged(() => IsPreviewLoaded); RaisePropertyChanged(() => IsImportPending); } }
    /// <summary>
    /// Null means nothing has been imported yet; setting a count flips IsImportDone and
    /// IsImportPending, so both are notified here.
    /// </summary>
    public int? ImportedCount { get => importedCount; private set { importedCount = value; RaisePropertyChanged(() => ImportedCount); RaisePropertyChanged(() => IsImportDone); RaisePropertyChanged(() => IsImportPending); } }
    public bool IsImportDone => importedCount.HasValue;
    public bool IsImportPending => !importedCount.HasValue;
    public ICommand BrowseCommand => new DelegateCommand(BrowseFileAsync);
    public ICommand SelectAllCommand => new DelegateCommand(() => SetAllSelected(true));
    public ICommand SelectNoneCommand => new DelegateCommand(() => SetAllSelected(false));
    /// <summary>
    /// Before an import, Esc closes with false (cancel); after a successful import it closes with
    /// true.
    /// </summary>
    protected override ICommand EscCommand => IsImportPending ? CancelCommand : CloseCommand;
    /// <summary>
    /// The dialog counts as focused only when keyboard focus is inside it and the overlay's
    /// background border is hidden, as it is not while the password dialog is on top.
    /// </summary>
    protected override bool IsFocused() => !Dialog.dialogOverlay.IsBackgroundBorderVisible && Dialog.IsKeyboardFocusWithin;
    public ICommand CancelCommand => new DelegateCommand(() => CloseDialog(false));
    public ICommand CloseCommand => new DelegateCommand(() => CloseDialog(true));
    /// <summary>
    /// ImportAsync is not awaited; it catches its own exceptions and turns them into messages. It
    /// runs only while at least one row is checked.
    /// </summary>
    public ICommand ImportCommand => new DelegateCommand(() => { _ = ImportAsync(); }, () => notes.Any(x => x.IsSelected));
    public ICommand OpenWithoutSavingCommand => new DelegateCommand(OpenWithoutSaving, () => IsPreviewLoaded && notes.Any(x => x.IsSelected));

    protected override async Task OnLoaded()
    {
        await base.OnLoaded();
        // Preset items skip the encryption check and the password prompt. IsProtectionLost is
        // raised here because the constructor set its field before any binding existed.
        if (presetItems != null)
        {
            RaisePropertyChanged(() => IsProtectionLost);
            await LoadPreviewAsync(presetItems);
        }
        else if (IsFileSelected)
            await LoadSelectedFileAsync();
    }
    public ICommand LoadSelectedFileCommand => new DelegateCommand(() => { _ = LoadSelectedFileAsync(); });
    private async void BrowseFileAsync()
    {
        OpenFileDialog dialog = new OpenFileDialog
        {
            Title = Loc.Get("Dialogs.ImportNotes.FileDialog.Title"),
            Filter = Loc.Get("Dialogs.Notes.FileDialog.BelratorFilter")
        };

        if (dialog.ShowDialog() == true)
        {
            SelectedFilePath = dialog.FileName;
            await LoadSelectedFileAsync();
        }
    }

    private async Task LoadSelectedFileAsync()
    {
        if (string.IsNullOrEmpty(SelectedFilePath))
            return;

        // Clears everything from a previous file so a failed or cancelled read leaves no stale
        // rows, count or password behind.
        ImportedCount = null;
        IsPreviewLoaded = false;
        Notes.Clear();
        Messages.Clear();
        password = null;

        bool isEncrypted;
        try
        {
            isEncrypted = await NotesRequestsService.IsExportEncrypted(SelectedFilePath);
        }
        catch (Exception ex)
        {
            // A failed encryption check stops the load, so no preview or password prompt follows.
            Messages.Add(UiMessage.AsError(GetImportErrorMessage(ex)));
            return;
        }

        isProtectionLost = isEncrypted;
        RaisePropertyChanged(() => IsProtectionLost);

        if (isEncrypted)
        {
            ImportPasswordDialogViewModel passwordDialog = Ixvanix.Common.Helpers.ContainerExtensions.BuildUp<ImportPasswordDialogViewModel>(new ImportPasswordDialogViewModel(SelectedFilePath), false);
            await Dialog.dialogOverlay.ShowDialog(DialogsUtil.AsTitleDialog(passwordDialog, false), false, null, true, false, default(Thickness));
            // A null password from the prompt ends the load with no preview and no error message.
            password = passwordDialog.Password;
            if (password == null)
                return;

            // Returns keyboard focus to this dialog once the password overlay is gone, so keyboard
            // commands such as Esc apply to it again.
            GuiUtils.Invoke(FocusDialog, true);
        }

        await LoadPreviewAsync(password);
    }

    /// <summary>
    /// Fetches the preview from the file with the given password. Any failure, including a wrong
    /// password, becomes a single error message, and IsBusy is cleared either way.
    /// </summary>
    private async Task LoadPreviewAsync(string itemsPassword = null)
    {
        IsBusy = true;
        Messages.Clear();

        try
        {
            List<NoteExportItem> items = await NotesRequestsService.GetExportPreview(SelectedFilePath, itemsPassword);
            await LoadPreviewAsync(items);
        }
        catch (Exception ex)
        {
            Messages.Add(UiMessage.AsError(GetImportErrorMessage(ex)));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadPreviewAsync(List<NoteExportItem> items)
    {
        Notes.Clear();
        // Row Ids are list indices, so the third item gets Id "2" and GetSelectedItems maps it
        // back to previewItems[2].
        previewItems = items;

        for (int i = 0; i < previewItems.Count; i++)
        {
            NoteExportItem item = previewItems[i];
            SelectableItem selection = new SelectableItem(
                i.ToString(),
                item.Name,
                item.Category);

            // Checking or unchecking a row changes whether Import and Open without saving may run,
            // so WPF is told to query CanExecute again.
            selection.PropertyChanged += (sender, args) => CommandManager.InvalidateRequerySuggested();
            Notes.Add(selection);
        }

        // Categories are loaded before IsPreviewLoaded is set, so the category selector is filled
        // by the time the preview is shown.
        await LoadCategoriesAsync();

        IsPreviewLoaded = true;
        GuiUtils.Invoke(CommandManager.InvalidateRequerySuggested, true);
    }

    private async Task LoadCategoriesAsync()
    {
        categories.Clear();
        // The first option has a null value, which keeps each note's own category on import.
        categories.Add(new CategoryOption(Loc.Get("Dialogs.ImportNotes.Category.KeepOwn"), null));

        List<NoteItem> notesInDatabase = await NotesRequestsService.GetAll();
        // Existing categories are de-duplicated and sorted while ignoring case, and blanks are
        // dropped. For "work", "Home", "Work" and "" the list becomes Keep own, Home, work,
        // because Distinct keeps the first spelling it meets.
        foreach (string existingName in notesInDatabase
            .Select(note => note.Category)
            .Where(category => !string.IsNullOrWhiteSpace(category))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(category => category, StringComparer.CurrentCultureIgnoreCase))
        {
            categories.Add(new CategoryOption(existingName, existingName));
        }

        // Always resets to Keep own; HasCategoryChoice turns true once at least one category
        // exists in the database.
        SelectedCategory = categories[0];
        RaisePropertyChanged(() => HasCategoryChoice);
    }

    private void OpenWithoutSaving()
    {
        foreach (NoteExportItem item in GetSelectedItems())
        {
            // Writes the chosen category onto the preview item itself before opening it; Keep own
            // leaves the item unchanged.
            if (SelectedCategory?.Value != null)
                item.Category = SelectedCategory.Value;

            // Each checked note opens in its own tab, marked with isProtectionLost when the source
            // file was encrypted.
            TabsControlManager.Instance.Open(
                Ixvanix.Common.Helpers.ContainerExtensions.BuildUp<NotesPageViewModel>(new NotesPageViewModel(item, isProtectionLost), false),
                null,
                true);
        }

        CloseDialog(true);
    }

    private async Task ImportAsync()
    {
        Messages.Clear();
        IsBusy = true;

        try
        {
            // A null category value asks the service to keep each note's own category.
            // ImportedCount is set only on success, so a failure leaves the dialog pending.
            List<NoteItem> importedItems = await NotesRequestsService.ImportItems(GetSelectedItems(), SelectedCategory?.Value);
            ImportedCount = importedItems.Count;
        }
        catch (Exception ex)
        {
            Messages.Add(UiMessage.AsError(Loc.Get("Dialogs.ImportNotes.Error.ImportFailed", ex.Message)));
        }
        finally
        {
            IsBusy = false;
        }
    }

    internal static string GetImportErrorMessage(Exception exception)
    {
        // Errors from other exception types, and any BelratorFileError not listed below, fall
        // through to the generic read-failed message, which includes the exception's message.
        BelratorFileError? errorType = (exception as BelratorFileException)?.Error;
        if (errorType != null)
        {
            switch (errorType.Value)
            {
                // A wrong or missing password shows the incorrect-password message.
                case BelratorFileError.WrongPassword:
                case BelratorFileError.PasswordRequired:
                    return Loc.Get("Dialogs.ImportNotes.Error.IncorrectPassword");
                case BelratorFileError.NotABelratorFile:
                    return Loc.Get("Dialogs.ImportNotes.Error.NotABelratorFile");
                case BelratorFileError.Damaged:
                    return Loc.Get("Dialogs.ImportNotes.Error.Damaged");
                case BelratorFileError.NewerVersion:
                    return Loc.Get("Dialogs.ImportNotes.Error.NewerVersion");
                case BelratorFileError.TooLarge:
                    return Loc.Get("Dialogs.ImportNotes.Error.TooLarge");
            }
        }

        return Loc.Get("Dialogs.ImportNotes.Error.ReadFailed", exception.Message);
    }

    private void SetAllSelected(bool isSelected)
    {
        foreach (SelectableItem selection in Notes)
            selection.IsSelected = isSelected;
    }

    private void FocusDialog()
    {
        // The dialog must be made focusable before Focus can move keyboard focus to it.
        Dialog.Focusable = true;
        Dialog.Focus();
    }

    private List<NoteExportItem> GetSelectedItems()
    {
        // Returns the checked rows in display order; int.Parse relies on the Ids written by
        // LoadPreviewAsync.
        return Notes
            .Where(selection => selection.IsSelected)
            .Select(selection => previewItems[int.Parse(selection.Id)])
            .ToList();
    }

    /// <summary>
    /// A choice in the category selector: Label is shown, and a null Value stands for keeping each
    /// note's own category. ToString returns Label so a plain list shows readable text.
    /// </summary>
    internal sealed class CategoryOption
    {
        private readonly string label;
        private readonly string value;

        public CategoryOption(string label, string value)
        {
            this.label = label;
            this.value = value;
        }

        public string Label => label;
        public string Value => value;
        public override string ToString() => Label;
    }
}
