/*
 * Public dialog view bound to the given UpdateDetailsViewModel, which is set as DataContext before
 * the markup loads.
 */
using System.Windows;
using Views;

namespace Views {
        public sealed partial class UpdateDetailsDialog : System.Windows.Controls.UserControl
        {
            public UpdateDetailsDialog(UpdateDetailsViewModel viewModel)
            {
                DataContext = viewModel;
                InitializeComponent();
            }
        }
    }
