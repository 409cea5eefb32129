/*
 * Binds the notes page to a NotesPageViewModel and registers its New, Find and Rename shortcuts
 * through an InputBindingManager while the view is loaded. It also reacts to a text box's
 * visibility: when shown, the text box takes focus with its text selected; when hidden, focus is
 * handed back through the view model.
 */
using System.Windows;
using System.Windows.Controls;
using Ixvanix.Common.Localization;
using Ixvanix.Models.Models;
using NeatView.Controls;

namespace Views
{
    /// <summary>
    /// Interaction logic for NotesView.xaml
    /// </summary>
    internal sealed partial class NotesView : UserControl
    {
        private InputBindingManager _inputBindings;
        public NotesView(NotesPageViewModel viewModel) : base()
        {
            DataContext = viewModel;
            InitializeComponent();
            Loaded += (_, __) => OnLoaded(viewModel);
            Unloaded += (_, __) => OnUnloaded(viewModel);
        }
        /// <summary>
        /// Binds the notes shortcuts to this view while it is shown.
        /// </summary>
        private void OnLoaded(NotesPageViewModel viewModel)
        {
            // Releases any manager left from an earlier load before creating a new one, so
            // repeated Loaded events do not stack managers.
            _inputBindings?.Dispose();
            _inputBindings = new InputBindingManager(this)
                .Bind("Notes.New", viewModel.CreateNewCommand, null)
                .Bind("Notes.Find", viewModel.ToggleSearchCommand, null)
                .Bind("Notes.Rename", viewModel.RenameCommand, null);
            // Runs only after all three Bind calls have been chained.
            _inputBindings.ApplyBindings();
        }

        private void OnUnloaded(NotesPageViewModel viewModel)
        {
            _inputBindings?.Dispose();
            // Nulled so a later Loaded or Unloaded does not dispose the same manager again.
            _inputBindings = null;
        }

        private void TextBox_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue is the new IsVisible value.
            if ((bool)e.NewValue)
            {
                var textBox = (TextBox)sender;
                textBox.Focus();
                textBox.SelectAll();
            }
            else
            {
                // The DataContext is type-checked because it can be replaced after construction.
                if (DataContext is NotesPageViewModel viewModel)
                {
                    viewModel.FocusBrowser2();
                }
            }
        }
    }
}
