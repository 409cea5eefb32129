/*
 * Settings dialog view whose view model is both its binding context and exposed through Dx, set
 * before the XAML content loads.
 */
using NeatView.ViewModels;
using System.Windows.Controls;

namespace NeatView.Views
{
    public partial class ParentSettingsPageDialog : UserControl
    {
        public ParentSettingsDialogViewModel Dx { get; set; }
        public ParentSettingsPageDialog(ParentSettingsDialogViewModel vm)
        {
            DataContext = Dx = vm;
            InitializeComponent();
        }
    }
}
