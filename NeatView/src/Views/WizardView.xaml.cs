/*
 * Code-behind for the wizard view; it binds the given view model as its data context before
 * loading the markup.
 */
using System.Windows.Controls;
using NeatView.ViewModels;

namespace NeatView.Views
{
  /// <summary>
  /// Interaction logic for WizardView.xaml
  /// </summary>
  public partial class WizardView : UserControl
  {
    public WizardView(WizardViewModel viewModel)
    {
      DataContext = viewModel;
      InitializeComponent();
    }
  }
}
