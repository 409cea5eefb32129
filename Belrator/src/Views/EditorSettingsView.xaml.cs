/*
 * Code-behind of the editor settings view; its DataContext is set to the given dialog view model
 * before the XAML loads.
 */
namespace Views
{
    internal sealed partial class EditorSettingsView : System.Windows.Controls.UserControl
    {
        internal EditorSettingsView(EditorSettingsDialogViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
