/*
 * Code-behind that binds the encryption settings view to its view model.
 */
using System.Windows.Controls;

namespace Views;

internal sealed partial class EncryptionSettingsView : UserControl
{
    internal EncryptionSettingsView(EncryptionSettingsViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}
