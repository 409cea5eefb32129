/*
 * Dialog view model that searches all notes as the user types and opens a chosen result in a tab.
 * The Query setter either resets the dialog when the text is blank or restarts a one-second
 * debounce that leads to SearchAsync. The search command skips the wait. Each search takes a new
 * _searchVersion, and a search whose version is no longer current discards its outcome, so only
 * the latest search fills Results and sets State.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ixvanix.App.ViewModels.Notes;
using Ixvanix.Common.Helpers;
using Ixvanix.Common.Localization;
using Ixvanix.Models.Models.Misc;
using Ixvanix.Requests.Requests;
using NeatView.Controls;
using NeatView.Misc;
using NeatView.ViewModels;
using Views;

/// <summary>
/// Vault-wide note search, debounced as the user types. Activating a result
/// opens the note in a tab.
/// </summary>
internal sealed class SearchNotesViewModel : DialogViewModel<SearchNotesDialog>
{
    private string _query;
    private LoadState _state;
    private string _lastSearchedQuery;
    /// <summary>
    /// Replaced on every keystroke; cancelling it ends the pending delay so that search never
    /// starts.
    /// </summary>
    private CancellationTokenSource _debounce;
    /// <summary>
    /// Bumped by each search and by clearing the query, which lets in-flight searches recognise
    /// that they are stale.
    /// </summary>
    private int _searchVersion;
    private readonly ObservableCollection<NoteSearchResult> _results = new ObservableCollection<NoteSearchResult>();

    public override string Title => Loc.Get("Dialogs.SearchNotes.Title");

    protected override ICommand EscCommand => CloseCommand;

    protected override bool IsFocused() => Dialog.IsKeyboardFocusWithin;

    public string Query
    {
        get => _query;
        set
        {
            _query = value;
            RaisePropertyChanged(nameof(Query));

            if (string.IsNullOrWhiteSpace(_query))
            {
                _debounce?.Cancel();
                // Bumping the version makes a search still awaiting SearchNotes drop its results
                // when it returns, so cleared results stay cleared.
                _searchVersion++;
                Results.Clear();
                State = LoadState.Idle;
                return;
            }

            RunSearchAsync();
        }
    }

    public LoadState State
    {
        get => _state;
        private set
        {
            // Skips the notification when the state is unchanged.
            if (_state == value)
                return;

            _state = value;
            RaisePropertyChanged(nameof(State));
        }
    }

    public string LastSearchedQuery
    {
        get => _lastSearchedQuery;
        private set
        {
            _lastSearchedQuery = value;
            RaisePropertyChanged(nameof(LastSearchedQuery));
            // NoResultsLabel is built from _lastSearchedQuery, so it must be re-notified whenever
            // that value changes.
            RaisePropertyChanged(() => NoResultsLabel);
        }
    }

    public string NoResultsLabel => Loc.Get("Dialogs.SearchNotes.NoResults", _lastSearchedQuery);

    public INoteEncryptionRequestsService NoteEncryptionRequestsService { get; set; }

    public ObservableCollection<NoteSearchResult> Results => _results;

    public ICommand SearchCommand => new DelegateCommand(OnSearchNow);

    public ICommand OpenNoteCommand => new DelegateCommand<NoteSearchResult>(Open);

    // Mouse activation of a row.
    public ICommand ItemDblClickCommand => new DelegateCommand<object>((p) =>
    {
        // The command parameter is ignored; only a selected NoteSearchResult is opened.
        if (Dialog.ResultsList.SelectedItem is NoteSearchResult result)
            Open(result);
    });

    protected override Task OnLoaded()
    {
        Dialog.SearchBox.Focus();
        return base.OnLoaded();
    }

    private async void RunSearchAsync()
    {
        // Cancels the previous wait so only the last keystroke triggers a search. Typing "ab" and
        // then "abc" 300 ms later gives one search for "abc", about 1300 ms after the first key.
        _debounce?.Cancel();
        _debounce = new CancellationTokenSource();
        var token = _debounce.Token;

        try
        {
            // Debounce keystrokes: search once the user pauses typing.
            await Task.Delay(1000, token);
            // Runs only if no later keystroke cancelled the token during the delay.
            SearchAsync();
        }
        catch (TaskCanceledException)
        {
        }
    }

    private void OnSearchNow()
    {
        // Cancels the pending debounce so the same query is not searched a second time when the
        // delay ends.
        _debounce?.Cancel();
        SearchAsync();
    }

    private async void SearchAsync()
    {
        // Takes a snapshot so the search and LastSearchedQuery use the text as it was when the
        // search started.
        var query = _query;
        if (string.IsNullOrWhiteSpace(query))
            return;

        var version = ++_searchVersion;
        LastSearchedQuery = query;
        State = LoadState.Loading;
        IsBusy = true;
        Results.Clear();

        try
        {
            var matches = await NoteEncryptionRequestsService.SearchNotes(query);
            // A newer search or a cleared query has taken over, so these matches are discarded.
            if (version != _searchVersion)
                return;
            foreach (var match in matches)
                Results.Add(match);

            State = Results.Count > 0 ? LoadState.ResultsFound : LoadState.NoResults;
        }
        catch (Exception)
        {
            // Errors from stale searches are ignored as well, so they cannot overwrite the state
            // of a newer search.
            if (version != _searchVersion)
                return;
            Results.Clear();
            State = LoadState.Error;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Open(NoteSearchResult result)
    {
        if (result == null)
            return;

        // Passes the current query text, which may have changed since this result was found.
        var vm = new NotesPageViewModel(new NoteViewModel(result.Note), _query).BuildUp(false);
        NeatView.Controls.TabsControl.TabsControlManager.Instance.Open(vm, null, true);
    }
}

/// <summary>
/// Where the search dialog stands: nothing searched, searching, or the outcome of the last search.
/// </summary>
internal enum LoadState
{
    /// <summary>
    /// Initial state, and the state again after the query is cleared.
    /// </summary>
    Idle,
    Loading,
    ResultsFound,
    NoResults,
    Error
}
