/*
 * Error-message dialog view; the view model becomes the binding context before the XAML content is
 * built.
 */
using NeatView.Controls;
using NeatView.ViewModels;
using System.Windows.Controls;

namespace NeatView.Views
{
    public partial class ErrorMessageDialog : UserControl
    {
        public ErrorMessageDialog(ErrorMessageDialogViewModel dtx)
        {
            DataContext = dtx;
            InitializeComponent();
        }
    }
}
