/*
 * Code-behind for the error report dialog. It sets the given view model as DataContext before
 * InitializeComponent.
 */
using System.Windows.Controls;
using NeatView.Controls;

namespace Views
{
    /// <summary>
    /// Interaction logic for ReportAnErrorDialog.xaml
    /// </summary>
    internal sealed partial class ReportErrorDialog : UserControl
    {
        public ReportErrorDialog(ErrorReportDialogViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
