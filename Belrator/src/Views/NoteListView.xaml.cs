using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Ixvanix.Common;
using Ixvanix.App;
using NeatView.Controls;
using NeatView.Misc;
using Ixvanix.App.ViewModels.Notes;
using Ixvanix.Models.Settings;

namespace Views {
	using NotesSortBy = Ixvanix.Models.Settings.NotesSortBy;

	/// <summary>Split-button notes toggle with a searchable, category-grouped note picker</summary>
	internal sealed partial class NoteListView : UserControl {

		/// <summary>The collection of notes</summary>
		public static readonly DependencyProperty ItemsSourceProperty =
			DependencyProperty.Register(
				"ItemsSource",
				typeof(System.Collections.Generic.IEnumerable<NoteViewModel>),
				typeof(NoteListView),
				new PropertyMetadata(
					null,
					new PropertyChangedCallback(OnItemsSourceChanged))
			);
		/// <summary>Rebuilds filtering state whenever the source collection changes</summary>
		private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			// The subscription moves to the new collection so an old source no longer triggers
			// rebuilds for this control.
			if (d is not NoteListView control)
				return;
			if (e.OldValue is System.Collections.Specialized.INotifyCollectionChanged oldCollection)
				oldCollection.CollectionChanged -= control.OnItemsSourceCollectionChanged;
			if (e.NewValue is System.Collections.Specialized.INotifyCollectionChanged newCollection)
				newCollection.CollectionChanged += control.OnItemsSourceCollectionChanged;
			// Rebuilding also runs when the new value is null, which leaves the picker empty.
			control.RebuildFromSource();
		}
		/// <summary>Rebuilds when a note is added to or removed from the source</summary>
		private void OnItemsSourceCollectionChanged(
			object? sender,
			System.Collections.Specialized.NotifyCollectionChangedEventArgs e
		) => RebuildFromSource();
		/// <summary>The notes</summary>
		public System.Collections.Generic.IEnumerable<NoteViewModel>? ItemsSource {
			get => (System.Collections.Generic.IEnumerable<NoteViewModel>?)GetValue(ItemsSourceProperty);
			set => SetValue(ItemsSourceProperty, value);
		}



		/// <summary>The picker source, so filtering and grouping can be applied in the view</summary>
		public static readonly DependencyProperty FilteredItemsProperty =
			DependencyProperty.Register(
				"FilteredItems",
				typeof(ICollectionView),
				typeof(NoteListView),
				new PropertyMetadata(null)
			);
		/// <summary>The filtered picker source</summary>
		public ICollectionView? FilteredItems {
			get => (ICollectionView?)GetValue(FilteredItemsProperty);
			private set => SetValue(FilteredItemsProperty, value);
		}

		/// <summary>The note categories, 'All' first</summary>
		public static readonly DependencyProperty CategoriesProperty =
			DependencyProperty.Register(
				"Categories",
				typeof(ObservableCollection<string>),
				typeof(NoteListView),
				new PropertyMetadata(null)
			);
		/// <summary>The note categories</summary>
		public ObservableCollection<string>? Categories {
			get => (ObservableCollection<string>?)GetValue(CategoriesProperty);
			private set => SetValue(CategoriesProperty, value);
		}

		/// <summary>The category filter</summary>
		public static readonly DependencyProperty SelectedCategoryProperty =
			DependencyProperty.Register(
				"SelectedCategory",
				typeof(string),
				typeof(NoteListView),
				new PropertyMetadata(
					"All",
					(d, e) => ((NoteListView)d).RebuildFromSource()));
		/// <summary>The selected category</summary>
		public string? SelectedCategory {
			get => (string?)GetValue(SelectedCategoryProperty);
			set => SetValue(SelectedCategoryProperty, value);
		}

		/// <summary>The search filter, matched against the displayed name</summary>
		public static readonly DependencyProperty SearchTextProperty =
			DependencyProperty.Register(
				"SearchText",
				typeof(string),
				typeof(NoteListView),
				new PropertyMetadata(
					null,
					(d, e) => ((NoteListView)d).RefreshFilteredItems()));
		/// <summary>The search text</summary>
		public string? SearchText {
			get => (string?)GetValue(SearchTextProperty);
			set => SetValue(SearchTextProperty, value);
		}
		/// <summary>The note which is toggled</summary>
		public static readonly DependencyProperty SelectedNoteProperty =
			DependencyProperty.Register(
				"SelectedNote",
				typeof(NoteViewModel),
				typeof(NoteListView),
				new FrameworkPropertyMetadata(
					null,
					FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
					new PropertyChangedCallback(OnSelectedNoteChanged)));
		/// <summary>Syncs the highlight and, once the selection is cleared, selects the first visible note</summary>
		private static void OnSelectedNoteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			var control = d as NoteListView;
			if (control == null)
				return;
			control.RefreshSelectionHighlight();
			// Only a real change from a note to null counts, not an initial null. The first
			// visible note is then selected on a later dispatcher pass, after the current change
			// has finished.
			if (e.NewValue == null && e.OldValue != null) {
				var baseView = control.view;
				var first = baseView?.Cast<NoteViewModel>().FirstOrDefault();
				if (first != null) {
					control.Dispatcher.BeginInvoke((Action)(() => control.SelectedNote = first));
				}
			}
		}
		/// <summary>The selected note</summary>
		public NoteViewModel SelectedNote {
			get => (NoteViewModel)GetValue(SelectedNoteProperty);
			set => SetValue(SelectedNoteProperty, value);
		}

		/// <summary>The open-in-new-tab command</summary>
		public static readonly DependencyProperty OpenInNewTabCommandProperty =
			DependencyProperty.Register(
				"OpenInNewTabCommand",
				typeof(ICommand),
				typeof(NoteListView),
				new PropertyMetadata(null));

		/// <summary>The open-in-new-tab command</summary>
		public ICommand? OpenInNewTabCommand {
			get => (ICommand?)GetValue(OpenInNewTabCommandProperty);
			set => SetValue(OpenInNewTabCommandProperty, value);
		}

		/// <summary>The remove command</summary>
		public static readonly DependencyProperty RemoveCommandProperty =
			DependencyProperty.Register(
				"RemoveCommand",
				typeof(ICommand),
				typeof(NoteListView),
				new PropertyMetadata(null));

		/// <summary>The remove command</summary>
		public ICommand? RemoveCommand {
			get => (ICommand?)GetValue(RemoveCommandProperty);
			set => SetValue(RemoveCommandProperty, value);
		}

		/// <summary>The rename command</summary>
		public static readonly DependencyProperty RenameCommandProperty =
			DependencyProperty.Register(
				"RenameCommand",
				typeof(ICommand),
				typeof(NoteListView),
				new PropertyMetadata(null));

		/// <summary>The rename command</summary>
		public ICommand? RenameCommand {
			get => (ICommand?)GetValue(RenameCommandProperty);
			set => SetValue(RenameCommandProperty, value);
		}

		/// <summary>The note info command</summary>
		public static readonly DependencyProperty NoteInfoCommandProperty =
			DependencyProperty.Register(
				"NoteInfoCommand",
				typeof(ICommand),
				typeof(NoteListView),
				new PropertyMetadata(null));
		/// <summary>The note info command</summary>
		public ICommand? NoteInfoCommand {
			get => (ICommand?)GetValue(NoteInfoCommandProperty);
			set => SetValue(NoteInfoCommandProperty, value);
		}

		/// <summary>The sort key</summary>
		public static readonly DependencyProperty SortByProperty =
			DependencyProperty.Register(
				"SortBy",
				typeof(NotesSortBy),
				typeof(NoteListView),
				new PropertyMetadata(
					NotesSortBy.CreationDate,
					(d, e) => (d as NoteListView)?.ApplySortFromProperty((NotesSortBy)e.NewValue)));
		/// <summary>The sort key</summary>
		public NotesSortBy SortBy {
			get => (NotesSortBy)GetValue(SortByProperty);
			set => SetValue(SortByProperty, value);
		}

		/// <summary>Width taken by everything beside the title, from the last valid measurement.</summary>
		private double labelMaximumWidth = 300;

		/// <summary>Width the selector button adds around the header panel.</summary>
		private double previousCloseButtonWidth = 18;

		/// <summary>Whether picker selection changes are made by the control itself</summary>
		private bool suppressSelectionChanged;

		/// <summary>Initializes the control, creates the shared picker source, and hooks the popup's opening and closing.</summary>
		public NoteListView() {
			this.InitializeComponent();
			this.collection = new ObservableCollection<NoteViewModel>();
			// The filter, sorts and grouping below apply to this default view, which is also what
			// FilteredItems exposes to the list.
			this.view = CollectionViewSource.GetDefaultView(collection);
			this.view.Filter = FilterPredicate;
			// Sorting by category first keeps each category group together. Within a group,
			// starred notes come first, then newest.
			this.view.SortDescriptions.Add(new SortDescription("Category", ListSortDirection.Ascending));
			this.view.SortDescriptions.Add(new SortDescription("IsStarred", ListSortDirection.Descending));
			this.view.SortDescriptions.Add(new SortDescription("Created", ListSortDirection.Descending));
			this.view.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
			this.FilteredItems = this.view;

			this.NotesPopup.Opened += OnPopupOpened;
			this.NotesPopup.Closed += OnPopupClosed;
		}

		/// <summary>Limits the category and title widths to the available width</summary>
		protected override Size MeasureOverride(Size constraint) {
			// With unbounded width, no limits are applied and the previous ones stay in place.
			if (!double.IsInfinity(constraint.Width)) {
				if (this.CategoryBorder.Visibility == Visibility.Visible) {
					var categoryWidth = this.CategoryBorder.ActualWidth + this.CategoryBorder.Margin.Left;
					var available = constraint.Width - (this.labelMaximumWidth - categoryWidth);
					// The category gets at most 158, at most 40% of the remaining width, and must
					// leave 40 for the title. For example, with 300 available, the limit is
					// min(158, 120, 260 minus margin), which is 120.
					var maximum = Math.Min(Math.Min(158d, available * 0.4), available - 40d - this.CategoryBorder.Margin.Left);
					// Below 48 the category is hidden entirely by giving it zero width, rather
					// than showing a sliver.
					this.CategoryBorder.MaxWidth = maximum < 48d ? 0d : maximum;
				}
				// The title always keeps at least 40 wide.
				this.TitleText.MaxWidth = Math.Max(40d, constraint.Width - this.labelMaximumWidth);
			}
			return base.MeasureOverride(constraint);
		}

		/// <summary>Remeasures when the width taken beside the title changes</summary>
		private void OnHeaderSizeChanged(
			object sender,
			SizeChangedEventArgs e
		) {
			var headerWidth = this.HeaderPanel.ActualWidth;
			var buttonWidth = this.SelectorButton.ActualWidth;
			// The button overhead is only remeasured when the button is not filling the whole
			// control. Otherwise the last known value is kept.
			if (headerWidth > 0d && buttonWidth < this.ActualWidth - 0.5)
				this.previousCloseButtonWidth = buttonWidth - headerWidth;
			var width = headerWidth - this.TitleText.ActualWidth + this.previousCloseButtonWidth;
			// The sub-pixel tolerance stops measure and size-change events from looping on
			// rounding noise.
			if (width <= 0d || Math.Abs(width - this.labelMaximumWidth) < 0.5)
				return;
			this.labelMaximumWidth = width;
			this.InvalidateMeasure();
		}

		/// <summary>Applies the given sort and refreshes the view</summary>
		private void ApplySortFromProperty(
			NotesSortBy value
		) {
			// The category and starred keys are re-added first so grouping and starring order
			// survive a sort change. Any value other than LastModificationDate sorts by Created.
			this.view.SortDescriptions.Clear();
			this.view.SortDescriptions.Add(new SortDescription("Category", ListSortDirection.Ascending));
			this.view.SortDescriptions.Add(new SortDescription("IsStarred", ListSortDirection.Descending));
			var property = value == NotesSortBy.LastModificationDate ? "Updated" : "Created";
			this.view.SortDescriptions.Add(new SortDescription(property, ListSortDirection.Descending));
			this.RefreshFilteredItems();
		}

		/// <summary>Closes the picker popup without changing the selection</summary>
		public ICommand ClosePopupCommand {
			// A new command is created on every read.
			get => new DelegateCommand(() => this.NotesPopup.IsOpen = false);
		}

		/// <summary>The shared picker source</summary>
		private readonly ObservableCollection<NoteViewModel> collection;
		/// <summary>The filtered and grouped view that feeds the list</summary>
		private readonly ICollectionView view;

		/// <summary>Rebuilds the shared source from the current ItemsSource, refreshes the categories, and reselects</summary>
		private void RebuildFromSource() {
			// The selection is remembered by Id because the collection is cleared below. If no
			// note with that Id remains, SelectedNote becomes null.
			var selectedId = this.SelectedNote?.Id;
			// Handlers are detached before clearing so removed notes no longer trigger refreshes.
			foreach (var note in this.collection)
				note.PropertyChanged -= OnNotePropertyChanged;
			this.collection.Clear();
			if (this.ItemsSource != null) {
				foreach (var note in this.ItemsSource) {
					this.collection.Add(note);
					note.PropertyChanged += OnNotePropertyChanged;
				}
			}

			this.RefreshCategories();
			this.RefreshFilteredItems();
			if (selectedId != null) {
				this.SelectedNote = this.collection.FirstOrDefault(
					(note) => note.Id == selectedId);
			}
		}

		/// <summary>Rebuilds the category list from the source, sorted with 'All' first</summary>
		private void RefreshCategories() {
			var categories = this.collection
				.Where((note) => !string.IsNullOrWhiteSpace(note.Category))
				.Select((note) => note.Category)
				.Distinct()
				.OrderBy((name) => name)
				.ToList();
			this.Categories = new ObservableCollection<string>(
				new[] { "All" }.Concat(categories));
		}

		/// <summary>Refreshes the view when a grouping or search-visible property changes</summary>
		private void OnNotePropertyChanged(
			object sender,
			PropertyChangedEventArgs e
		) {
			// A category change can add or drop a category and moves the note between groups, so
			// both the category list and the view are refreshed.
			if (e.PropertyName == "Category") {
				this.RefreshCategories();
				this.RefreshFilteredItems();
			} else if (e.PropertyName == "Name" || e.PropertyName == "IsStarred") {
				this.RefreshFilteredItems();
			}
		}

		/// <summary>Matches the active category and search text</summary>
		private bool FilterPredicate(
			object item
		) {
			if (item is not NoteViewModel note)
				return false;
			var category = this.SelectedCategory;
			// A null, empty or All category means no category filter. The category match ignores
			// case.
			if (!string.IsNullOrEmpty(category) && category != "All"
				&& !string.Equals(note.Category, category, StringComparison.OrdinalIgnoreCase)
			)
				return false;
			var search = this.SearchText?.Trim();
			// The search text is trimmed, so whitespace alone matches everything. A note with a
			// null name never matches a non-empty search.
			if (!string.IsNullOrEmpty(search))
				return (note.Name?.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) ?? -1) >= 0;
			return true;
		}

		/// <summary>Reapplies the filter and syncs the highlight</summary>
		private void RefreshFilteredItems() {
			// Property callbacks can fire while the constructor runs, before the view is assigned.
			if (this.view == null)
				return;
			this.view.Refresh();
			this.RefreshSelectionHighlight();
		}
		/// <summary>Reapplies the filter and returns the list to the top</summary>
		private void OnFilterChanged() {
			this.RefreshFilteredItems();
			var scrollViewer = GuiUtils.FindVisualChild<ScrollViewer>(this.NotesList);
			scrollViewer?.ScrollToTop();
		}

		/// <summary>Highlights the selected note, so the header and the highlight move together</summary>
		private void RefreshSelectionHighlight() {
			if (this.view == null || this.NotesList == null)
				return;
			var selected = this.SelectedNote;
			// A selected note that is hidden by the filter clears the list highlight without
			// changing SelectedNote.
			var target = selected != null && this.view.Contains(selected) ? selected : null;
			if (this.NotesList.SelectedItem == target)
				return;
			// The flag keeps OnSelectionChanged from treating this programmatic change as a user
			// pick. The finally block resets it even if setting the item throws.
			this.suppressSelectionChanged = true;
			try {
				this.NotesList.SelectedItem = target;
			}
			finally {
				this.suppressSelectionChanged = false;
			}
		}

		/// <summary>Scrolls the selection into view and focuses the search box once the popup has opened</summary>
		private void OnPopupOpened(object? sender, EventArgs e) {
			// The work is deferred to Loaded priority so the popup content is laid out before
			// scrolling and focusing.
			this.Dispatcher.BeginInvoke((Action)(() => {
				this.RefreshSelectionHighlight();
				if (this.NotesList.SelectedItem != null)
					this.NotesList.ScrollIntoView(this.NotesList.SelectedItem);
				this.SearchBox.Focus();
			}), System.Windows.Threading.DispatcherPriority.Loaded);
		}
		/// <summary>Clears the filter when the popup closes</summary>
		private void OnPopupClosed(object? sender, EventArgs e) => this.SearchText = null;

		/// <summary>Selects the chosen note and closes the popup</summary>
		private void OnSelectionChanged(
			object sender,
			SelectionChangedEventArgs e
		) {
			// Picks made by the control itself, and pure deselections, neither change SelectedNote
			// nor close the popup.
			if (this.suppressSelectionChanged || e.AddedItems.Count == 0)
				return;
			if (e.AddedItems[0] is not NoteViewModel note)
				return;
			this.SelectedNote = note;
			this.NotesPopup.IsOpen = false;
		}

		/// <summary>Handles search-box editing: Enter selects, Escape clears or closes, arrows move</summary>
		private void OnSearchKeyDown(
			object sender,
			KeyEventArgs e
		) {
			switch (e.Key) {
				case Key.Return:
					// Enter takes the highlighted row. With no highlight, it takes the first
					// visible note, and it does nothing if the filter hides everything.
					if (this.NotesList.SelectedItem is NoteViewModel chosen) {
						this.SelectedNote = chosen;
						this.NotesPopup.IsOpen = false;
					} else if (this.view.Cast<NoteViewModel>().FirstOrDefault() is NoteViewModel first) {
						this.SelectedNote = first;
						this.NotesPopup.IsOpen = false;
					}
					e.Handled = true;
					break;
				case Key.Escape:
					// The first Escape clears the search and a second one closes the popup.
					if (!string.IsNullOrEmpty(this.SearchText)) {
						this.SearchText = null;
					} else {
						this.NotesPopup.IsOpen = false;
					}
					e.Handled = true;
					break;
				case Key.Down:
					this.MoveSelection(1);
					e.Handled = true;
					break;
				case Key.Up:
					this.MoveSelection(-1);
					e.Handled = true;
					break;
			}
		}

		/// <summary>Moves the picker selection one row in the visible view, wrapping at either end</summary>
		private void MoveSelection(int delta) {
			var notes = this.view.Cast<NoteViewModel>().ToList();
			if (notes.Count == 0)
				return;
			var current = this.NotesList.SelectedItem as NoteViewModel;
			// Adding Count keeps the index non-negative before the modulo. With no current item,
			// Down picks index 0 and Up picks the last. With five notes and the first selected, Up
			// gives (0 - 1 + 5) % 5, which is 4.
			var index = ((current != null ? notes.IndexOf(current) : (delta > 0 ? -1 : 0)) + delta + notes.Count) % notes.Count;
			// Arrow moves only highlight a row. SelectedNote is unchanged until Enter or a click.
			this.suppressSelectionChanged = true;
			try {
				this.NotesList.SelectedItem = notes[index];
			}
			finally {
				this.suppressSelectionChanged = false;
			}
			this.NotesList.ScrollIntoView(notes[index]);
		}
	}
}
