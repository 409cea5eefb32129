/*
 * Code-behind for the import password dialog. It binds to the given view model before the markup
 * loads.
 */
using System.Windows.Controls;

namespace Views
{
    /// <summary>
    /// Interaction logic for ImportPasswordDialog.xaml
    /// </summary>
    internal sealed partial class ImportPasswordDialog : UserControl
    {
        internal ImportPasswordDialog(ImportPasswordDialogViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
