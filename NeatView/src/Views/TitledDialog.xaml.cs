/*
 * Titled dialog view; the view model becomes the binding context before the XAML content is built.
 */
using NeatView.Controls;
using NeatView.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace NeatView.Views
{
    public partial class TitledDialog : UserControl
    {
        public TitledDialog(TitledDialogViewModel vm)
        {
            DataContext = vm;
            InitializeComponent();
        }
    }
}
