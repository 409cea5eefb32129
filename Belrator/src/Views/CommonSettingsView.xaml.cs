/*
 * Code-behind of the common settings view; it sets the given view model as DataContext before
 * InitializeComponent loads the XAML.
 */
namespace Views
{
    internal sealed partial class CommonSettingsView : System.Windows.Controls.UserControl
    {
        internal CommonSettingsView(CommonSettingsViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
