using System.Windows.Controls;
using Ixvanix.App.ViewModels;

namespace Views
{
    /// <summary>
    /// The buttons in the main window's caption that open the radio, notification centre and
    /// settings popups; each toggles the IsOpen of its view model.
    /// </summary>
    internal sealed partial class AdditionalChromeContent : UserControl
    {
        public AdditionalChromeContent(MainWindowViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
            // The radio lines its popup up with this button.
            viewModel.Radio.Anchor = RadioButton;
        }
    }
}
