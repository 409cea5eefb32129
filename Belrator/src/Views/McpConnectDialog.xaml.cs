/*
 * Code-behind of the McpConnectDialog view, which sets the given view model as DataContext before
 * loading its XAML.
 */
using Ixvanix.App.ViewModels.Mcp;

namespace Views
{
    internal sealed partial class McpConnectDialog : System.Windows.Controls.UserControl
    {
        internal McpConnectDialog(McpConnectDialogViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
