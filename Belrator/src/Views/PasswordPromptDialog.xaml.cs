/*
 * Code-behind of the password prompt dialog: the given PasswordPromptViewModel becomes the
 * DataContext, then InitializeComponent builds the XAML so its bindings resolve against it.
 */
using System.Windows.Controls;

namespace Views
{
    /// <summary>
    /// Interaction logic for PasswordPromptDialog.xaml
    /// </summary>
    internal sealed partial class PasswordPromptDialog : UserControl
    {
        internal PasswordPromptDialog(PasswordPromptViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
