/*
 * Busy-state dialog view whose view model is set as binding context before its XAML loads.
 */
using System.Windows.Controls;
using NeatView.ViewModels;

namespace NeatView.Views
{
    public partial class BusyDialog : UserControl
    {
        public BusyDialog(BusyDialogViewModel dtx)
        {
            DataContext = dtx;
            InitializeComponent();
        }
    }
}
