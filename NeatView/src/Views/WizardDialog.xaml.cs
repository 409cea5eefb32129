/*
 * Code-behind for the wizard dialog view; it can only be created inside this assembly and binds
 * the given view model as its data context before loading the markup.
 */
using System.Windows.Controls;
using NeatView.ViewModels;

namespace NeatView.Views
{
  /// <summary>
  /// Interaction logic for WizardDialog.xaml
  /// </summary>
  public partial class WizardDialog : UserControl
  {
    internal WizardDialog(WizardDialogViewModel vm)
    {
      DataContext = vm;
      InitializeComponent();
    }
  }
}
