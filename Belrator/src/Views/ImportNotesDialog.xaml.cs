/*
 * Code-behind for the import notes dialog. It sets an ImportNotesViewModel as DataContext before
 * the markup loads.
 */
using System.Windows.Controls;
using Ixvanix.Models.Models;
using NeatView.Controls;

namespace Views
{
    /// <summary>
    /// Interaction logic for ImportNotesDialog.xaml
    /// </summary>
    internal sealed partial class ImportNotesDialog : UserControl
    {
        internal ImportNotesDialog(ImportNotesViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
