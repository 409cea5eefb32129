using NeatView.ViewModels;
using System.Windows.Controls;

namespace NeatView.Views
{
    public partial class TextMessageBoxDialog : UserControl
    {
        public TextMessageBoxDialog(TextMessageDialogViewModel vm)
        {
            // The view model is set before InitializeComponent, so bindings read it on first load.
            DataContext = vm;
            InitializeComponent();
        }
    }
}
