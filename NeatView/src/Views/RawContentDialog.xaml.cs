/*
 * Dialog view bound to its view model that can stretch its content and closes on a mouse press
 * over its outer grid.
 */
using NeatView.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NeatView.Views
{
    /// <summary>
    /// Interaction logic for RawContentDialog.xaml
    /// </summary>
    public partial class RawContentDialog : UserControl
    {
        public readonly RawContentDialogViewModel _vm;
        public RawContentDialog(RawContentDialogViewModel vm)
        {
            _vm = vm;
            DataContext = vm;
            InitializeComponent();
            // StretchContent is read once here, after InitializeComponent has created BorderGrid;
            // later changes have no effect.
            if(vm.StretchContent)
            {
                BorderGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
                BorderGrid.VerticalAlignment = VerticalAlignment.Stretch;
            }
        }

        private void ParentGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any mouse button pressed over ParentGrid closes the dialog through the view model,
            // passing true.
            _vm.CloseDialog(true);
        }
    }
}
