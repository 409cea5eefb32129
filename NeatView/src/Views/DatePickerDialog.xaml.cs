/*
 * Shows a date-picking view whose bindings use the given view model, which is set as data context
 * before the XAML loads.
 */
using NeatView.ViewModels;
using System.Windows.Controls;

namespace NeatView.Views
{
    public partial class DatePickerDialog : UserControl
    {
        public DatePickerDialog(DatePickerDialogViewModel vm)
        {
            DataContext = vm;
            InitializeComponent();
        }
    }
}
