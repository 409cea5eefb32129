/*
 * Code-behind for the create/rename dialog, bound to a NoteEditDialogViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using Ixvanix.Models.Models;
using NeatView.Controls;

namespace Views
{
    /// <summary>
    /// Interaction logic for CreateRenameDialog.xaml
    /// </summary>
    internal sealed partial class CreateRenameDialog : UserControl
    {
        internal CreateRenameDialog(NoteEditDialogViewModel viewModel)
        {
            // Set before InitializeComponent so the bindings created from markup find the view
            // model already in place.
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
