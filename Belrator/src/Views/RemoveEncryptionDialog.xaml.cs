/*
 * Code-behind for the remove encryption dialog. It binds to a RemoveEncryptionViewModel before the
 * markup loads.
 */
using System.Windows;
using System.Windows.Controls;

namespace Views
{
    /// <summary>
    /// Interaction logic for RemoveEncryptionDialog.xaml
    /// </summary>
    internal sealed partial class RemoveEncryptionDialog : UserControl
    {
        internal RemoveEncryptionDialog(RemoveEncryptionViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
