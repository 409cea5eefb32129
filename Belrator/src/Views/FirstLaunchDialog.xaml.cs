/*
 * Code-behind of the first-launch dialog; its view model is the global-namespace FirstLaunchDialog
 * class, which shares this control's name, hence the global:: prefix.
 */
using System.Windows.Controls;

namespace Views
{
    /// <summary>
    /// Interaction logic for FirstLaunchDialog.xaml
    /// </summary>
    internal sealed partial class FirstLaunchDialog : UserControl
    {
        internal FirstLaunchDialog(global::FirstLaunchDialog viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
