/*
 * Code-behind for the set encryption dialog. It binds a SetEncryptionViewModel before loading its
 * markup.
 */
using System.Windows.Controls;

namespace Views
{
    /// <summary>
    /// Interaction logic for SetEncryptionDialog.xaml
    /// </summary>
    internal sealed partial class SetEncryptionDialog : UserControl
    {
        internal SetEncryptionDialog(SetEncryptionViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
