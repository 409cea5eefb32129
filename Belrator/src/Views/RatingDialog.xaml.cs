/*
 * Code-behind of the rating dialog; it binds the given RatingViewModel as DataContext, then loads
 * the XAML markup.
 */
using System.Windows.Controls;

namespace Views
{
    /// <summary>
    /// Interaction logic for RatingDialog.xaml
    /// </summary>
    internal sealed partial class RatingDialog : UserControl
    {
        public RatingDialog(RatingViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
