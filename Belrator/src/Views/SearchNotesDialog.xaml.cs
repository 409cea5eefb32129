/*
 * Dialog view whose bindings resolve against the given SearchNotesViewModel, set as DataContext
 * before InitializeComponent loads the markup.
 */
using System.Windows.Controls;
using Views;
using NeatView.Controls;

namespace Views
{
    internal sealed partial class SearchNotesDialog : System.Windows.Controls.UserControl
    {
        internal SearchNotesDialog(SearchNotesViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
