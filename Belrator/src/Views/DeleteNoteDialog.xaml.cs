/*
 * Dialog view whose bindings resolve against the given DeleteNoteDialogViewModel, set as
 * DataContext before InitializeComponent loads the markup.
 */
using System.Windows.Controls;
using Views;

namespace Views
{
    internal sealed partial class DeleteNoteDialog : System.Windows.Controls.UserControl
    {
        internal DeleteNoteDialog(DeleteNoteDialogViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
