/*
 * The view model is set before InitializeComponent, so bindings resolve against it when the XAML
 * loads.
 */
namespace Views
{
    internal sealed partial class ChangePasswordDialog
    {
        internal ChangePasswordDialog(ChangePasswordViewModel vm)
        {
            DataContext = vm;

            InitializeComponent();
        }
    }
}
