/*
 * Shows a text message dialog bound to the given view model, and labels and shows up to three
 * buttons according to the view model's MessageBoxButton set.
 */
using NeatView.ViewModels;
using System.Windows.Controls;

namespace NeatView.Views
{
    public partial class TextMessageBoxDialog : UserControl
    {
        public TextMessageBoxDialog(TextMessageDialogViewModel vm)
        {
            DataContext = vm;
            InitializeComponent();
            // Button texts follow the view model's button set; OverrideButtonTitles may replace them later.
            bool yesNo = vm.ButtonsType == System.Windows.MessageBoxButton.YesNo || vm.ButtonsType == System.Windows.MessageBoxButton.YesNoCancel;
            FirstButton.Content = yesNo ? "Yes" : "OK";
            SecondButton.Content = yesNo ? "No" : "Cancel";
            ThirdButton.Content = "Cancel";
            // For example, OK shows only the first button, OKCancel and YesNo show two, and
            // YesNoCancel shows all three, with the third labelled Cancel.
            SecondButton.Visibility = vm.ButtonsType == System.Windows.MessageBoxButton.OK ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            ThirdButton.Visibility = vm.ButtonsType == System.Windows.MessageBoxButton.YesNoCancel ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
    }
}
