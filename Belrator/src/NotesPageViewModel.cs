using Ixvanix.App.ViewModels.Notes;
using Ixvanix.Common;
using Ixvanix.Common.Helpers;
using Ixvanix.Common.Localization;
using Ixvanix.Models.Models;
using Ixvanix.Models.Models.Misc;
using Ixvanix.Models.Settings;
using Ixvanix.Requests.Notifications.Notes;
using Ixvanix.Requests.Requests;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NeatView.Controls;
using NeatView.Extent;
using NeatView.Misc;
using NeatView.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

sealed class NotesPageViewModel : DialogViewModel<Views.NotesView>, NeatView.Controls.TabsControl.IReopenableTab
{
    /// <summary>
    /// The note export payload imported when this instance backs a session tab. Null for notes
    /// opened from the vault.
    /// </summary>
    private readonly NoteExportItem _session;

    /// <summary>
    /// True when the session note was opened from a password-protected file. Saving it into a vault
    /// without encryption then warns that the protection is lost.
    /// </summary>
    private readonly bool _sessionEncrypted;

    /// <summary>
    /// Unique identifier of the NotesPageViewModel instance.
    /// </summary>
    private readonly Guid _dialogId = Guid.NewGuid();

    private NotesHttpHandler _httpHandler;

    /// <summary>
    /// All registered Notes dialog instances, ordered by registration.
    /// </summary>
    private static readonly List<NotesPageViewModel> _notesDialogs = new List<NotesPageViewModel>();

    private NoteViewModel _selectedNote;

    /// <summary>
    /// The notes-related user settings.
    /// </summary>
    private SettingsNotes _settings;

    private BusyDialogViewModel _busyDialog;

    private bool _isSearchVisible;
    private string _filterText;
    private bool _reloadWhenShown = false;
    private int _searchMatchCount = -1;
    private bool _isNoteDirty;

    private int _searchCurrentIndex;
    private DispatcherTimer _filterTimer;

    /// <summary>
    /// A filter text handed to the constructor, applied once by <see cref="ApplyPendingFilterAsync"/>.
    /// </summary>
    private string _pendingFilterText;

    /// <summary>
    /// The Notes dialog that was loaded or shown last.
    /// </summary>
    private static NotesPageViewModel _activeInstance;

    public NotesPageViewModel()
    {
    }

    public NotesPageViewModel(NoteViewModel note)
    {
        _selectedNote = note;
    }

    public NotesPageViewModel(NoteViewModel note, string filterText)
    {
        _selectedNote = note;
        _pendingFilterText = filterText;
    }

    internal NotesPageViewModel(NoteExportItem session, bool sessionEncrypted = false)
    {
        _session = session;
        _sessionEncrypted = sessionEncrypted;
        _selectedNote = new NoteViewModel(new NoteItem
        {
            Id = "session:" + Guid.NewGuid().ToString(),
            Name = session.Name,
            Category = session.Category,
            Created = session.Created,
            Updated = session.Updated,
            IsStarred = session.Starred
        });
    }

    /// <summary>
    /// Unique identifier of this dialog, used to recognize the notifications it sent itself.
    /// </summary>
    public Guid DialogId => _dialogId;

    /// <summary>
    /// Moves the find selection to the next match, wrapping at the end (<c>Enter</c> and the panel
    /// "next" button). The match count is unchanged; only the current index and the browser highlight
    /// move.
    /// </summary>
    private void OnSearchNext()
    {
        // A count of -1 (idle) or 0 (no matches) returns here, which also keeps the modulo below
        // from dividing by zero.
        if (SearchMatchCount <= 0)
        {
            return;
        }

        // Wraps to the first match after the last one. For example, with 5 matches at index 4, (4
        // + 1) % 5 = 0.
        SearchCurrentIndex = (SearchCurrentIndex + 1) % SearchMatchCount;
        _httpHandler?.NavigateMatch(_searchCurrentIndex);
        GuiUtils.Invoke(CommandManager.InvalidateRequerySuggested);
    }

    /// <summary>
    /// Moves the find selection to the previous match, wrapping at the start (<c>Shift+Enter</c> and
    /// the panel "previous" button).
    /// </summary>
    private void OnSearchPrevious()
    {
        if (SearchMatchCount <= 0)
        {
            return;
        }

        // Adding SearchMatchCount before the modulo keeps the result non-negative, because C# %
        // keeps the sign of the left operand. For example, with 5 matches at index 0, (0 - 1 + 5)
        // % 5 = 4, so the selection wraps to the last match instead of reaching -1.
        SearchCurrentIndex = (SearchCurrentIndex - 1 + SearchMatchCount) % SearchMatchCount;
        _httpHandler?.NavigateMatch(_searchCurrentIndex);
        GuiUtils.Invoke(CommandManager.InvalidateRequerySuggested);
    }

    /// <summary>
    /// Clears the active find: stops the filter debounce, and wipes the editor's highlights and the
    /// bar's state. Called when the search panel closes and when the note is switched.
    /// </summary>
    private void ResetSearch()
    {
        _filterTimer?.Stop();
        _httpHandler?.ClearSearch();
        SearchMatchCount = -1;
        SearchCurrentIndex = 0;
    }

    protected override async Task OnReLoaded()
    {
        // _activeInstance is shared by every dialog, so it is written under the same lock that
        // GetActiveInstance uses to read it.
        lock (_notesDialogs)
        {
            _activeInstance = this;
        }

        if (_reloadWhenShown)
        {
            // Another tab saved this note while this one was hidden; reload it into the editor and
            // clear the flag.
            _reloadWhenShown = false;
            _httpHandler?.RefreshContent();
        }
        else
        {
            // Make the browser pick up its current size again.
            _httpHandler?.NudgeLayout();
        }

        await base.OnReLoaded();
    }

    /// <summary>
    /// The default new note title, resolved in the current UI culture when the note is created.
    /// </summary>
    private static string GetDefaultNoteName()
    {
        return Loc.Get("Notes.Page.DefaultNoteName");
    }

    #region Linking a note off-page

    /// <summary>
    /// The active Notes dialog, or null when it is no longer open.
    /// </summary>
    internal static NotesPageViewModel GetActiveInstance()
    {
        // The active instance is returned only while it is still registered. A dialog removed in
        // OnClosing can remain in _activeInstance, and this check reports it as null.
        lock (_notesDialogs)
            return _activeInstance != null && _notesDialogs.Contains(_activeInstance) ? _activeInstance : null;
    }

    /// <summary>
    /// Selects the note with the given id if it is already loaded in the list.
    /// </summary>
    /// <returns>
    /// True when found and selected; otherwise false and nothing changes, leaving the shown note intact.
    /// </returns>
    internal bool SelectNoteById(string noteId)
    {
        var match = Items?.FirstOrDefault(n => n.Id == noteId);
        if (match is null)
        {
            return false;
        }

        SelectedNote = match;
        return true;
    }

    /// <summary>
    /// True when the visible note has unsaved editor edits.
    /// </summary>
    internal bool HasUnsavedChanges()
    {
        return IsNoteDirty;
    }

    #region Tab reuse

    /// <summary>
    /// Snapshot of every open Notes dialog instance.
    /// </summary>
    internal static IEnumerable<NotesPageViewModel> GetOpenInstances()
    {
        // Returns a copy taken under the lock, so callers can enumerate it while dialogs register
        // or close concurrently.
        lock (_notesDialogs)
            return _notesDialogs.ToList();
    }

    /// <summary>
    /// The id of the note currently shown in this tab, or null when none.
    /// </summary>
    internal string GetSelectedNoteId()
    {
        return _selectedNote?.Id;
    }

    #endregion

    #endregion

    #region Editor access

    /// <summary>
    /// Reads the editor content, but only when it has unsaved changes; otherwise (or on failure) null.
    /// </summary>
    internal async Task<string> ReadNoteContentIfDirtyAsync()
    {
        var handler = _httpHandler;
        if (handler == null)
        {
            return null;
        }

        try
        {
            // Content is fetched only when the editor reports unsaved edits. Any failure in either
            // call returns null, the same as "nothing to save".
            return await handler.IsDirtyAsync() ? await handler.GetContentAsync() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Inserts text into the editor. Returns false when there is no editor or the insert failed.
    /// </summary>
    internal async Task<bool> InsertTextIntoEditorAsync(string text)
    {
        var handler = _httpHandler;
        if (handler == null)
        {
            return false;
        }

        try
        {
            return await handler.InsertTextAsync(text);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Reloads the note content into the editor.
    /// </summary>
    internal void RefreshEditorContent()
    {
        _httpHandler?.RefreshContent();
    }

    /// <summary>
    /// Reads the current editor content, or null when there is no editor or the read failed.
    /// </summary>
    internal async Task<string> ReadNoteContentAsync()
    {
        var handler = _httpHandler;
        if (handler == null)
        {
            return null;
        }

        try
        {
            return await handler.GetContentAsync();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Exports the current note to the given PDF path. Returns false when there is no editor.
    /// </summary>
    internal async Task<bool> ExportNoteToPdfAsync(string path)
    {
        var handler = _httpHandler;
        if (handler == null)
        {
            return false;
        }

        // Unlike the other editor helpers, exceptions from the export are not caught here and
        // reach the caller.
        await handler.ExportToPdf(path);
        return true;
    }

    internal void FocusBrowser2()
    {
        _httpHandler?.FocusBrowser();
    }

    #endregion

    public override string Title => SelectedNote?.Name != null ? SelectedNote.Name : "Notes";

    public override object Icon => FlatIcon.Get("NotesIcon");

    #region Notifications

    private void OnNoteContentUpdated(NoteContentUpdated e)
    {
        // Notifications sent by this dialog are skipped. Reloading its own save would reset the
        // editor content the user is typing into.
        if (e.SenderDialogId == DialogId)
            return;

        if (e.NoteId != SelectedNote?.Id)
            return;

        // The editor is not refreshed right away. The flag defers the reload until this tab is
        // shown again in OnReLoaded.
        _reloadWhenShown = true;
    }

    private void OnNoteStarToggled(NoteStarToggled e)
    {
        var note = Items.FirstOrDefault(n => n.Id == e.Id);
        if (note is null)
            return;

        note.IsStarred = e.IsStarred;
    }

    private void OnNoteCreated(NoteCreated e)
    {
        var noteItem = new NoteItem
        {
            Id = e.Id,
            Name = e.Name,
            Category = e.Category,
            Created = e.Created,
            Updated = e.Updated,
            Content = ""
        };
        var note = BuildNoteViewModel(noteItem);
        Items.Add(note);

        // Every dialog adds the created note to its list, but only the dialog that asked for it
        // selects it. This is how CreateDefaultNoteAsync and OnCreateNew get their new note
        // opened.
        if (e.SourceDialogId == DialogId)
        {
            SelectedNote = note;
        }
    }

    private void OnNoteRenamed(NoteRenamed e)
    {
        var note = Items.FirstOrDefault(n => n.Id == e.Id);
        if (note is null)
            return;

        note.Name = e.Name;
        note.Category = e.Category;

        if (note == SelectedNote)
        {
            RaisePropertyChanged(() => Title);
            MiscExtensions.UpdateWindowTitle(Application.Current);
        }
    }

    private async void OnNoteDeleted(NoteDeleted e)
    {
        var note = Items.FirstOrDefault(n => n.Id == e.Id);
        if (note is null)
            return;

        // Selection is captured before removal, because after Items.Remove the note is no longer
        // in the list.
        var wasSelected = SelectedNote == note;
        Items.Remove(note);

        if (!wasSelected)
            return;

        // When the deleted note was the shown one, the first remaining note is opened. If none
        // remain, a default note is created, and it is selected once its NoteCreated notification
        // comes back to this dialog.
        var next = Items.FirstOrDefault();
        if (next is null)
        {
            await CreateDefaultNoteAsync();
        }
        else
        {
            SelectedNote = next;
        }
    }

    #endregion

    /// <summary>
    /// Handles InitializeCommand. Initializes this object.
    /// </summary>
    protected override async Task OnLoaded()
    {
        try
        {
            // A session tab shows only its single in-memory note. It does not register in
            // _notesDialogs and does not subscribe to vault notifications, so it ignores changes
            // made elsewhere.
            if (_session != null)
            {
                _activeInstance = this;
                Dialog.rootView.Focus();

                Items = new ObservableCollection<NoteViewModel> { _selectedNote };
                RaisePropertyChanged(() => Items);
                RaisePropertyChanged(() => SelectedNote);
            }
            else
            {
                lock (_notesDialogs)
                {
                    if (!_notesDialogs.Contains(this))
                        _notesDialogs.Add(this);
                    _activeInstance = this;
                }

                TriggerService.Subscribe<NoteCreated>(this, OnNoteCreated);
                TriggerService.Subscribe<NoteContentUpdated>(this, OnNoteContentUpdated);
                TriggerService.Subscribe<NoteDeleted>(this, OnNoteDeleted);
                TriggerService.Subscribe<NoteRenamed>(this, OnNoteRenamed);
                TriggerService.Subscribe<NoteStarToggled>(this, OnNoteStarToggled);

                Dialog.rootView.Focus();

                var notes = await NotesRequestsService.GetAll();
                Items = new ObservableCollection<NoteViewModel>(notes.OrderByDescending(n => n.Created).Select(n => BuildNoteViewModel(n)));
                RaisePropertyChanged(() => Items);

                // Prefer the note handed to this dialog, then the last-opened note, then the first.
                SelectedNote = Items.FirstOrDefault(n => n.Id == (_selectedNote?.Id ?? Settings.LastNoteId))
                    ?? Items.FirstOrDefault();

                // A null selection here means the vault has no notes. The created note is selected
                // asynchronously, when its NoteCreated notification arrives.
                if (SelectedNote is null)
                {
                    // No notes exist yet, create a first one
                    await CreateDefaultNoteAsync();
                }

                RaisePropertyChanged(() => SelectedNote);
            }

            _busyDialog = new BusyDialogViewModel();
            Dialog.dialogOverlay.ShowDialog(_busyDialog, fillBackground: false);

            // If the toolbar reports false, the editor browser is not ready. The busy overlay is
            // closed and no handler is built, so every editor operation stays a no-op.
            var onWindowLoaded = await Dialog.toolbar.WaitForInitializationAsync();
            if (!onWindowLoaded)
            {
                _busyDialog?.Close();
                _busyDialog = null;
                return;
            }

            // Initialize the editor on the browser hosted in the Notes view.
            var browser = Dialog.toolbar.GetChromiumBrowser();
            _httpHandler = new NotesHttpHandler(browser, this).BuildUp();

            // The handler did not exist when the note was selected above, so the content is loaded
            // explicitly once it is built.
            LoadNoteContent();
        }
        catch (Exception ex)
        {
            _busyDialog?.Close();
            _busyDialog = null;

            Logger.LogError(ex, "Load notes dialog");

            await Dialog.dialogOverlay.ShowDialog(DialogsUtil.ErrorV2(ex, module: nameof(OnLoaded)), fillBackground: false);
        }
    }

    /// <summary>
    /// Closes the busy dialog if it is still open.
    /// </summary>
    public void CloseBusyDialog()
    {
        _busyDialog?.Close();
        _busyDialog = null;
    }

    /// <summary>
    /// Applies the filter text handed to the constructor, once: shows it in the search panel and
    /// runs the search in the editor.
    /// </summary>
    public async Task ApplyPendingFilterAsync()
    {
        if (string.IsNullOrEmpty(_pendingFilterText))
        {
            return;
        }

        // The pending text is cleared before any await, so a second call applies nothing and the
        // filter is used only once.
        var pendingFilter = _pendingFilterText;
        _pendingFilterText = null;

        // The property setters run on the UI thread. Setting FilterText also schedules the
        // debounced search, and the call below then searches right away.
        GuiUtils.Invoke(() =>
        {
            IsSearchVisible = true;
            FilterText = pendingFilter;
        });

        await ApplyEditorSearchAsync();
    }

    /// <summary>
    /// Handles TryWindowClosing event.
    /// Saves pending edits and releases the dialog's resources.
    /// </summary>
    protected override async Task OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Pending edits are saved before the dialog unregisters and unsubscribes. Session content
        // is never written to the vault here.
        if (IsNoteDirty && SelectedNote != null && !IsSession)
        {
            await SaveNote();
        }

        lock (_notesDialogs)
        {
            _notesDialogs.Remove(this);
        }

        TriggerService.UnsubscribeFromAll(this);
        await base.OnClosing(e);

        // The toolbar is disposed last, because SaveNote above still reads content from the editor
        // it hosts. The tab's handler leaves the server with it.
        _httpHandler?.Dispose();
        Dialog.toolbar.Dispose();
    }

    #region Backing dialog for the Files and Apps tabs

    /// <summary>
    /// Describes the dialog so it reopens as its own Notes tab with the note it had open.
    /// </summary>
    public NeatView.Controls.TabsControl.ClosedTab DescribeForReopen()
    {
        // A session tab is ephemeral and its note is not saved in the vault, so it is not reopenable.
        if (IsSession)
            return null;

        // The model is captured now, so reopening shows the note this tab had even after the
        // dialog is gone.
        var note = SelectedNote?.Model;
        return new NeatView.Controls.TabsControl.ClosedTab(
            Title,
            () => FlatIcon.Get("NotesIcon"),
            () => NeatView.Controls.TabsControl.TabsControlManager.Instance.Open(
                (note != null ? new NotesPageViewModel(new NoteViewModel(note)) : new NotesPageViewModel()).BuildUp(),
                null,
                true),
            "notes:" + SelectedNote?.Id);
    }

    /// <summary>
    /// True for an ephemeral session tab, where the note content is not loaded from the vault.
    /// </summary>
    public bool IsSession => _session != null;

    /// <summary>
    /// The in-memory content of a session note, or null for a vault-backed note tab.
    /// </summary>
    internal string GetSessionContent()
    {
        // The session tab's note lives only in _session.Content, which SaveNoteContent keeps
        // updated.
        return _session?.Content;
    }

    /// <summary>
    /// Saves the session note into the vault. Only available for a session tab.
    /// </summary>
    public ICommand SaveSessionNoteCommand => new DelegateCommand(OnSaveSessionNote, () => IsSession);
    public INotesRequestsService NotesRequestsService { get; set; }

    public INoteEncryptionRequestsService NoteEncryptionRequestsService { get; set; }
    public ITriggerService TriggerService { get; set; }
    public ISettingService SettingService { get; set; }

    /// <summary>
    /// Gets a command that, when executed, will create a new note.
    /// </summary>
    public ICommand CreateNewCommand => new DelegateCommand(OnCreateNew, () => !IsSession);

    public ILogger<NotesPageViewModel> Logger { get; set; }
    #endregion

    public ObservableCollection<NoteViewModel> Items { get; private set; }
    public NotesSortBy SortNotesBy => Settings.SortNotesBy;
    public SettingsNotes Settings => _settings ??= SettingService.GetSettings<SettingsNotes>();

    /// <summary>
    /// Gets / sets current opened note item.
    /// </summary>
    public NoteViewModel SelectedNote
    {
        get => _selectedNote;
        set
        {
            // Reselecting the same note returns early. Otherwise it would save, reset the search
            // and reload the editor for no change.
            if (Equals(value, _selectedNote))
                // Do nothing
                return;

            // The previous note's save starts without being awaited. It reads _selectedNote before
            // its first await, so it still saves the old note even though _selectedNote is
            // replaced on the next line.
            _ = SaveNote();
            _selectedNote = value;
            IsNoteDirty = false;
            RaisePropertyChanged(nameof(this.SelectedNote));
            RaisePropertyChanged(() => this.NoteUpdatedTime);
            RaisePropertyChanged(() => Title);

            MiscExtensions.UpdateWindowTitle(Application.Current);

            if (!IsSession)
            {
                // A session note's id is a generated "session:" value that has no vault entry. It
                // is never stored as the last-opened note, so the next dialog does not try to
                // select it.
                Settings.LastNoteId = SelectedNote?.Id;
            }

            // The match highlights and the match count belong to the previous note's text, so they
            // are cleared before the new content loads.
            ResetSearch();

            LoadNoteContent();

            // Keep the keyboard in the editor when a note is opened.
            _httpHandler?.FocusBrowser();
        }
    }

    /// <summary>
    /// Gets last modification time of the note.
    /// </summary>
    public DateTime? NoteUpdatedTime => _selectedNote?.Updated;

    /// <summary>
    /// True when the note has been modified and not yet saved.
    /// </summary>
    public bool IsNoteDirty
    {
        get => _isNoteDirty;
        private set
        {
            _isNoteDirty = value;
            RaisePropertyChanged(nameof(IsNoteDirty));
        }
    }

    /// <summary>
    /// Called from the editor to mark the document as dirty.
    /// </summary>
    public void MarkNoteDirty()
    {
        IsNoteDirty = true;
    }

    /// <summary>
    /// Gets a command that, when executed, will remove a specific note (or the current one
    /// when none is passed).
    /// </summary>
    public ICommand RemoveCommand => new DelegateCommand<NoteViewModel>(OnRemove, arg => !IsSession && (arg != null || SelectedNote != null));

    /// <summary>
    /// Gets a command that, when executed, will open a specific note (or the current one) in a new tab.
    /// </summary>
    public ICommand OpenInNewTabCommand => new DelegateCommand<NoteViewModel>(OnOpenInNewTab, arg => !IsSession && (arg != null || SelectedNote != null));

    /// <summary>
    /// Gets a command that, when executed, will export the whole current note as a PDF file.
    /// </summary>
    public ICommand ExportToPdfCommand => new DelegateCommand(OnExportToPdf, () => SelectedNote != null);

    /// <summary>
    /// Gets a command that, when executed, will export the whole current note as a plain
    /// text file.
    /// </summary>
    public ICommand ExportToTxtCommand => new DelegateCommand(OnExportToTxt, () => SelectedNote != null);

    /// <summary>
    /// Gets a command that, when executed, will export the current note as a portable
    /// <c>.belrator</c> file.
    /// </summary>
    public ICommand ExportToBelratorCommand => new DelegateCommand(OnExportToBelrator, () => SelectedNote != null);

    /// <summary>
    /// Gets a command that, when executed, will export the current note as a password-protected
    /// file, prompting for the password.
    /// </summary>
    public ICommand ExportToBelratorWithPasswordCommand => new DelegateCommand(OnExportToBelratorWithPassword, () => SelectedNote != null);

    /// <summary>
    /// Gets the sub-menu items grouping the note export actions for the "Export" button. Built on
    /// demand rather than cached, so a language change re-localizes the entries.
    /// </summary>
    public IEnumerable<MenuItem> ExportMenuItems => new[]
    {
        MenuItemFactory.Create(
                Loc.Get("Notes.Toolbar.ExportBelratorPassword"),
                ExportToBelratorWithPasswordCommand,
                icon: FlatIcon.Get("LockIcon")),
            MenuItemFactory.Create(
                Loc.Get("Notes.Toolbar.ExportPdf.Tooltip"),
                ExportToPdfCommand,
                icon: FlatIcon.Get("PdfIcon")),
            MenuItemFactory.Create(
                Loc.Get("Notes.Toolbar.ExportTxt"),
                ExportToTxtCommand,
                icon: FlatIcon.Get("NotesFileIcon")),
            MenuItemFactory.Create(
                Loc.Get("Notes.Toolbar.ExportBelrator"),
                ExportToBelratorCommand,
                icon: FlatIcon.Get("NotesIcon")),
    };

    /// <summary>
    /// Gets a command that is used to rename a specific note (or the current one when none is passed).
    /// </summary>
    public ICommand RenameCommand => new DelegateCommand<NoteViewModel>(OnRename, arg => !IsSession);

    /// <summary>
    /// Gets a command that is used to display a specific note's information (or the current one when none is passed).
    /// </summary>
    public ICommand NoteInfoCommand => new DelegateCommand<NoteViewModel>(OnNoteInfo, arg => !IsSession);

    public ICommand ToggleStarCommand => new DelegateCommand(OnToggleStar,
        () => !IsSession && SelectedNote != null);

    public bool IsSearchVisible
    {
        get => _isSearchVisible;
        private set
        {
            if (_isSearchVisible == value)
                return;
            _isSearchVisible = value;
            RaisePropertyChanged(nameof(IsSearchVisible));
        }
    }

    public string FilterText
    {
        get => _filterText;
        set
        {
            if (_filterText == value)
                return;
            _filterText = value;
            RaisePropertyChanged(nameof(FilterText));
            ScheduleFilter();
        }
    }

    /// <summary>
    /// Number of matches of the current filter in the note. <c>-1</c> while nothing is being searched.
    /// </summary>
    public int SearchMatchCount
    {
        get => _searchMatchCount;
        private set
        {
            if (_searchMatchCount == value)
                return;
            _searchMatchCount = value;
            RaisePropertyChanged(nameof(SearchMatchCount));
            RaisePropertyChanged(() => HasSearchResults);
            RaisePropertyChanged(() => SearchLabel);
        }
    }

    /// <summary>
    /// Ordinal of the currently highlighted match within the <see cref="SearchMatchCount"/> results.
    /// </summary>
    public int SearchCurrentIndex
    {
        get => _searchCurrentIndex;
        private set
        {
            if (_searchCurrentIndex == value)
                return;
            _searchCurrentIndex = value;
            RaisePropertyChanged(nameof(SearchCurrentIndex));
            RaisePropertyChanged(() => SearchLabel);
        }
    }

    /// <summary>
    /// True while a search has a result, including zero matches.
    /// </summary>
    public bool HasSearchResults => _searchMatchCount >= 0;

    /// <summary>
    /// The label shown next to the search box: nothing while idle, a "no matches" text when nothing
    /// was found, otherwise the position of the current match and the match count.
    /// </summary>
    public string SearchLabel => _searchMatchCount switch
    {
        0 => Loc.Get("Notes.Page.SearchLabel.NoMatches"),
        > 0 => $"{_searchCurrentIndex + 1}/{_searchMatchCount}",
        _ => string.Empty,
    };

    /// <summary>
    /// Command that moves the find selection to the next match (<c>Enter</c>, panel "next" button).
    /// </summary>
    public ICommand SearchNextCommand => new DelegateCommand(OnSearchNext, () => SearchMatchCount > 0);

    /// <summary>
    /// Command that moves the find selection to the previous match (<c>Shift+Enter</c>, panel
    /// "previous" button).
    /// </summary>
    public ICommand SearchPrevCommand => new DelegateCommand(OnSearchPrevious, () => SearchMatchCount > 0);

    public ICommand ToggleSearchCommand =>
        new DelegateCommand(() =>
        {
            IsSearchVisible = !IsSearchVisible;
            // Closing the panel clears the filter and the highlights, and returns focus to the
            // editor.
            if (!IsSearchVisible)
            {
                FilterText = null;
                ResetSearch();
                _httpHandler?.FocusBrowser();
            }
        }, null);

    /// <summary>
    /// Debounces keystrokes into the editor filter so typing doesn't trigger a search per
    /// keystroke.
    /// </summary>
    private void ScheduleFilter()
    {
        // The timer is created once, on first use, and reused for every later keystroke.
        if (_filterTimer == null)
        {
            _filterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            _filterTimer.Tick += async (s, e) =>
            {
                // The timer is stopped before searching, so each pause triggers only one search.
                _filterTimer.Stop();
                await ApplyEditorSearchAsync();
            };
        }

        // Restarting the timer pushes the search out by the full interval. For example, keys typed
        // at 0, 300 and 500 ms produce one search at about 1100 ms.
        _filterTimer.Stop();
        _filterTimer.Start();
    }

    /// <summary>
    /// Searches the current filter in the note and moves to its first match; an empty filter clears
    /// the search.
    /// </summary>
    private async Task ApplyEditorSearchAsync()
    {
        if (_httpHandler == null)
        {
            return;
        }

        var filter = FilterText;
        // A null or empty filter returns to the idle state (-1), not to "no matches" (0).
        if (string.IsNullOrEmpty(filter))
        {
            _httpHandler.ClearSearch();
            SearchMatchCount = -1;
            SearchCurrentIndex = 0;
            return;
        }

        var matches = await _httpHandler.FindInNoteAsync(filter);
        // SearchCurrentIndex is reset to 0 alongside the count, so SearchLabel shows "1/n" for a
        // fresh result.
        SearchMatchCount = matches;
        SearchCurrentIndex = 0;

        // Match 0 becomes the navigation baseline: the first Enter lands on it.
        if (matches > 0)
        {
            _httpHandler.NavigateMatch(0);
        }

        GuiUtils.Invoke(CommandManager.InvalidateRequerySuggested);
    }

    #region Commands / overrides

    /// <summary>
    /// Called to create a new note: asks for its name and category first.
    /// </summary>
    private async void OnCreateNew()
    {
        try
        {
            var categories = Items
                .Select(n => n.Category)
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct()
                .OrderBy(s => s);

            var dialog = new NoteEditDialogViewModel(this, null, categories).BuildUp();
            await Dialog.dialogOverlay.ShowDialog(DialogsUtil.AsTitleDialog(dialog, false));

            if (!dialog.DialogResult)
                return;

            await NotesRequestsService.Create(dialog.ResultName, dialog.ResultCategory, DialogId);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Create note");

            await Dialog.dialogOverlay.ShowDialog(new TextMessageDialogViewModel(ex.Message, MessageBoxButton.OK, MessageBoxImage.Error));
        }
    }

    /// <summary>
    /// Creates a note with the default name, selected in this dialog once it is created.
    /// </summary>
    private async Task CreateDefaultNoteAsync()
    {
        await NotesRequestsService.Create(GetDefaultNoteName(), null, DialogId);
    }

    /// <summary>
    /// Called when a note (or the current one) should be removed, after confirmation.
    /// </summary>
    private async void OnRemove(NoteViewModel messageModel)
    {
        // Whether the removed note is the shown one is decided before a null argument is replaced
        // with SelectedNote. A null argument always means the current note.
        var wasSelected = messageModel == null || SelectedNote == messageModel;
        messageModel ??= SelectedNote;

        try
        {
            var dialog = new DeleteNoteDialogViewModel(messageModel).BuildUp();
            await Dialog.dialogOverlay.ShowDialog(DialogsUtil.AsTitleDialog(dialog, false));

            if (!dialog.DialogResult)
                return;

            // The note is deleted from the vault first and removed from the list only after that
            // succeeds, so a failed delete leaves the list unchanged.
            await NotesRequestsService.Delete(messageModel.Id);

            Items.Remove(messageModel);

            // If removed note is currently opened choose the next one
            if (wasSelected)
            {
                messageModel = Items?.FirstOrDefault();

                if (messageModel is null) // No more notes available
                {
                    // The default note is selected when its NoteCreated notification reaches this
                    // dialog.
                    await CreateDefaultNoteAsync();
                }
                else
                {
                    SelectedNote = messageModel;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Removing note");
        }
    }

    /// <summary>
    /// Called when a note should be opened in a new tab.
    /// </summary>
    private void OnOpenInNewTab(NoteViewModel noteModel)
    {
        noteModel ??= SelectedNote;

        if (noteModel == null)
            return;

        NeatView.Controls.TabsControl.TabsControlManager.Instance.Open(
            new NotesPageViewModel(noteModel).BuildUp(), this, true);
    }

    #region Export

    /// <summary>
    /// Called when the currently selected note should be exported to PDF. The exported file is
    /// opened with its associated application afterwards.
    /// </summary>
    private async void OnExportToPdf()
    {
        string savedFilePath = "";

        var busyDialog = new BusyDialogViewModel();

        try
        {
            Dialog.dialogOverlay.ShowDialog(busyDialog, fillBackground: false);

            var saveFileDialog = new SaveFileDialog()
            {
                FileName = SelectedNote.Name,
                DefaultExt = ".PDF",
                Filter = Loc.Get("Notes.ExportPdf.FileDialog.Filter")
            };

            if (saveFileDialog.ShowDialog() is true)
            {
                savedFilePath = saveFileDialog.FileName;
                // Unlike the other exports, this path does not check _httpHandler. A null handler
                // throws here and is handled by the catch below.
                await _httpHandler.ExportToPdf(savedFilePath);

                // A short wait before checking that the PDF exists on disk.
                await Task.Delay(100);

                // opens the file with the default associated PDF viewer application
                if (File.Exists(savedFilePath))
                {
                    Process.Start(savedFilePath);
                }
            }

            await busyDialog.Close();
        }
        catch (Exception ex)
        {
            await busyDialog.Close();

            // If a path was chosen, its folder is opened on failure so the user can find any
            // partial output.
            if (!String.IsNullOrEmpty(savedFilePath))
            {
                Process.Start("explorer.exe", new FileInfo(savedFilePath).Directory.FullName);
            }

            Logger.LogError(ex, $"Export note as PDF");
        }
    }

    /// <summary>
    /// Exports the editor content as plain text to a location the user chooses and then opens it
    /// with its associated application.
    /// </summary>
    private async void OnExportToTxt()
    {
        var note = SelectedNote;
        if (note == null || _httpHandler == null)
        {
            return;
        }

        var savedFilePath = "";

        try
        {
            var saveFileDialog = new SaveFileDialog()
            {
                FileName = note.Name,
                DefaultExt = ".txt",
                Filter = Loc.Get("Notes.ExportTxt.FileDialog.Filter")
            };

            if (saveFileDialog.ShowDialog() is not true)
            {
                return;
            }

            savedFilePath = saveFileDialog.FileName;

            // Read the content from the live editor rather than from the in-memory note copy.
            var content = await _httpHandler.GetContentAsync();

            // Null means the editor could not provide content. Nothing is written, so an existing
            // file at the chosen path is left untouched.
            if (content is null)
            {
                Logger.LogWarning("Export note as text: the editor returned no content");
                return;
            }

            // The editor content is converted to plain text, and its line endings normalized to CRLF.
            // The file is written as UTF-8 without a BOM.
            var lineEndingsUnified = DeltaMarkdownConverter.ConvertDelta(content, "text").Replace("\r\n", "\n").Replace("\n", "\r\n");
            File.WriteAllText(savedFilePath, lineEndingsUnified, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            Process.Start(savedFilePath);
        }
        catch (Exception ex)
        {
            if (!String.IsNullOrEmpty(savedFilePath))
            {
                Process.Start("explorer.exe", new FileInfo(savedFilePath).Directory.FullName);
            }

            Logger.LogError(ex, $"Export note as text");
        }
    }

    /// <summary>
    /// Called when the currently selected note should be exported as a portable <c>.belrator</c>
    /// file.
    /// </summary>
    private async void OnExportToBelrator()
    {
        var note = SelectedNote;
        if (note == null || _httpHandler == null)
        {
            return;
        }

        try
        {
            var path = ExportNoteViewModel.PromptExportPath(note.Name);

            if (path == null)
            {
                return;
            }

            var content = await _httpHandler.GetContentAsync();

            // Nothing is exported when the editor returns no content, and the user is told why.
            if (content is null)
            {
                Logger.LogWarning("Export note as .belrator: the editor returned no content");

                await Dialog.dialogOverlay.ShowDialog(DialogsUtil.Error(Loc.Get("Dialogs.ExportNote.Error.NoContent"), module: nameof(OnExportToBelrator)));
                return;
            }

            await ExportNoteViewModel.ExportNoteAsync(NotesRequestsService, note.Model, content, path, null);
            Process.Start("explorer.exe", $"/select,\"{path}\"");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Export note as .belrator");

            await Dialog.dialogOverlay.ShowDialog(DialogsUtil.Error(Loc.Get("Dialogs.ExportNotes.Error.ExportFailed", ex.Message), module: nameof(OnExportToBelrator)));
        }
    }

    /// <summary>
    /// Called when the currently selected note should be exported as a password-protected file.
    /// The export dialog asks for the password and the location.
    /// </summary>
    private async void OnExportToBelratorWithPassword()
    {
        var note = SelectedNote;
        if (note == null || _httpHandler == null)
        {
            return;
        }

        // Content is read through a delegate, so the export dialog gets the editor text at the
        // moment it exports rather than when it opens.
        var dialog = new ExportNoteViewModel(note.Model, () => _httpHandler.GetContentAsync()).BuildUp();

        await Dialog.dialogOverlay.ShowDialog(DialogsUtil.AsTitleDialog(dialog, false));
    }

    #endregion

    /// <summary>
    /// Called when a note needs to be renamed / changed category.
    /// </summary>
    private async void OnRename(NoteViewModel messageModel)
    {
        // A null argument renames the current note. The list is updated by the NoteRenamed
        // notification, not by this method.
        messageModel ??= SelectedNote;

        try
        {
            var categories = Items
             .Select(n => n.Category)
             .Where(s => !string.IsNullOrEmpty(s))
             .Distinct()
             .OrderBy(s => s);

            var dialog = new NoteEditDialogViewModel(this, messageModel, categories).BuildUp();
            await Dialog.dialogOverlay.ShowDialog(DialogsUtil.AsTitleDialog(dialog, false));

            if (!dialog.DialogResult)
                return;

            await NotesRequestsService.Rename(messageModel.Id,
                dialog.ResultName, dialog.ResultCategory);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Rename note");

            await Dialog.dialogOverlay.ShowDialog(DialogsUtil.Error(module: nameof(OnRename)));
        }
    }

    private void OnToggleStar()
    {
        SelectedNote?.ToggleStarCommand.Execute(null);
    }

    private async void OnNoteInfo(NoteViewModel messageModel)
    {
        messageModel ??= SelectedNote;

        if (messageModel is null)
        {
            return;
        }

        var dialog = new NoteInfoDialog(messageModel).BuildUp();
        await Dialog.dialogOverlay.ShowDialog(DialogsUtil.AsTitleDialog(dialog, showCloseButton: false));
    }

    /// <summary>
    /// Saves the given editor content of the current note. A session note only keeps it in memory.
    /// </summary>
    public async void SaveNoteContent(string content)
    {
        if (SelectedNote is null)
            return;

        // The timestamp uses local time and is set before the write, so it still changes even if
        // the write then fails.
        SelectedNote.Updated = DateTime.Now;

        if (IsSession)
        {
            // A session note lives only in memory: there is no vault entry to update.
            _session.Content = content;
            IsNoteDirty = false;

            RaisePropertyChanged(() => NoteUpdatedTime);

            return;
        }

        try
        {
            await NoteEncryptionRequestsService.SetContent(SelectedNote.Id, content);

            IsNoteDirty = false;
            RaisePropertyChanged(() => NoteUpdatedTime);

            // Other Notes dialogs showing this note mark it for reload. This dialog skips its own
            // notification by DialogId.
            await TriggerService.Push(new NoteContentUpdated { NoteId = SelectedNote.Id, SenderDialogId = DialogId });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Save note content");

            // The editor page's save request arrives on the server's thread, so the dialog is shown
            // through the view's dispatcher.
            await Dialog.Dispatcher.InvokeAsync(() => Dialog.dialogOverlay.ShowDialog(DialogsUtil.ErrorV2(ex, module: nameof(SaveNoteContent))));
        }
    }

    /// <summary>
    /// Saves the current note in the background when the editor has unsaved changes.
    /// </summary>
    private async Task SaveNote()
    {
        // Capture the note being saved before any await: the user may switch notes while this one
        // is still writing.
        var handler = _httpHandler;
        var note = _selectedNote;

        if (handler == null || note == null || IsSession)
            return;

        try
        {
            // Nothing is written unless the editor itself reports unsaved edits, independent of
            // IsNoteDirty.
            if (!await handler.IsDirtyAsync())
                return;

            var content = await handler.GetContentAsync();

            if (content == null)
                return;

            note.Updated = DateTime.Now;
            await NoteEncryptionRequestsService.SetContent(note.Id, content);

            await TriggerService.Push(new NoteContentUpdated { NoteId = note.Id, SenderDialogId = DialogId });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Background save on note switch");
        }
    }

    /// <summary>
    /// Saves the session note into the vault, then opens it as a vault note and closes this tab.
    /// </summary>
    private async void OnSaveSessionNote()
    {
        if (!IsSession)
            return;

        try
        {
            var categories = (await NotesRequestsService.GetAll())
                .Select(n => n.Category)
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase);

            // A note opened from a protected file loses its protection in a vault without encryption.
            var warning = _sessionEncrypted && !SettingService.GetSettings<SettingsEncryption>().IsEnabled
                ? Loc.Get("Notes.Session.Add.ProtectionLost")
                : null;

            var dialog = new NoteEditDialogViewModel(_session.Name, _session.Category, categories, warning).BuildUp();
            await Dialog.dialogOverlay.ShowDialog(DialogsUtil.AsTitleDialog(dialog, false));

            if (!dialog.DialogResult)
                return;

            // When there is no editor the content is null, and the session keeps its last
            // in-memory content.
            var handler = _httpHandler;
            var content = handler != null ? await handler.GetContentAsync() : null;
            if (content != null)
            {
                _session.Content = content;
            }

            _session.Name = dialog.ResultName;
            _session.Category = dialog.ResultCategory;
            // The session payload, with the edited content and chosen category, is imported as a
            // new vault note.
            var importedNotes = await NotesRequestsService.ImportItems(new[] { _session }, null);

            var importedNote = importedNotes.FirstOrDefault();
            if (importedNote != null)
            {
                NeatView.Controls.TabsControl.TabsControlManager.Instance.Open(
                    new NotesPageViewModel(new NoteViewModel(importedNote)).BuildUp(), null, true);
            }

            // Not anymore a session note
            NeatView.Controls.TabsControl.TabsControlManager.Instance.Close(this);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Save a session note to the vault");

            await Dialog.dialogOverlay.ShowDialog(DialogsUtil.Error(module: nameof(OnSaveSessionNote)));
        }
    }

    #endregion

    #region Private Helpers

    private NoteViewModel BuildNoteViewModel(NoteItem noteItem)
    {
        var noteViewModel = new NoteViewModel(noteItem);
        // Notes in the list use the requests service for their own actions, such as the star
        // toggle.
        noteViewModel.SetRequestsService(NotesRequestsService);
        return noteViewModel;
    }

    /// <summary>
    /// Refreshes content of the note.
    /// </summary>
    private void LoadNoteContent()
    {
        // Does nothing until the editor handler exists.
        _httpHandler?.RefreshContent();
    }

    #endregion
}
