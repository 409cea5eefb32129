/*
 * Loads the dialog's markup and binds it to the given AboutDialogViewModel, which is set as
 * DataContext first.
 */
using Views;

namespace Views
{
    internal sealed partial class AboutDialog : System.Windows.Controls.UserControl
    {
        internal AboutDialog(AboutDialogViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
