/*
 * Declares ExportSingleNoteDialog, a view bound through its DataContext to the given
 * ExportNoteViewModel, set before InitializeComponent.
 */
using Views;

namespace Views
{
    internal sealed partial class ExportSingleNoteDialog : System.Windows.Controls.UserControl
    {
        internal ExportSingleNoteDialog(ExportNoteViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
