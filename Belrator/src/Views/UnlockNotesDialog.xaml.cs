/*
 * Code-behind for the unlock notes dialog. It binds an UnlockNotesViewModel before the markup
 * loads.
 */
using System.Windows;
using System.Windows.Controls;

namespace Views
{
    /// <summary>
    /// Interaction logic for UnlockNotesDialog.xaml
    /// </summary>
    internal sealed partial class UnlockNotesDialog : UserControl
    {
        internal UnlockNotesDialog(UnlockNotesViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
