using System.Windows.Controls;
using NeatView.ViewModels;

namespace NeatView.Views
{
  /// <summary>
  /// Interaction logic for SettingsTabView.xaml
  /// </summary>
  public partial class SettingsTabView : UserControl
  {
    public SettingsPageViewModel Dx { get; private set; }

    public SettingsTabView(SettingsPageViewModel viewModel)
    {
      // The view model is assigned before InitializeComponent so bindings created while the XAML
      // loads already resolve against it.
      DataContext = Dx = viewModel;
      InitializeComponent();
    }

    // The selected page's own view is shown beside the tab strip.
    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (e.OriginalSource == TabControl && TabControl.SelectedItem is DialogViewModel page)
        StaticSubDialogOverlay.ShowStaticDialog(page);
    }
  }
}
