/*
 * Dialog view bound to the given ExportNotesViewModel, which becomes DataContext before
 * InitializeComponent loads the markup.
 */
using Views;
using NeatView.Controls;

namespace Views
{
    internal sealed partial class ExportNotesDialog : System.Windows.Controls.UserControl
    {
        internal ExportNotesDialog(ExportNotesViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
