/*
 * A single-content window with custom chrome that creates its message window in the constructor,
 * shown then hidden. It gets its view model, style and XAML content only in Init.
 */
using NeatView.Controls;
using NeatView.Controls.TabsControl;
using NeatView.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;

namespace NeatView.Views
{
    /// <summary>
    /// Interaction logic for PlainWindow.xaml
    /// </summary>
    public partial class PlainWindow : CustomChromeWindow
    {
        public PlainWindow()
        {
            MsgWnd = new MsgWnd(this);
            MsgWnd.Show();
            MsgWnd.Hide();
        }

        public void Init(PlainWindowViewModel viewModel)
        {
            DataContext = viewModel;
            viewModel.OnMainWindowInit(this);
            // The style is applied before InitializeComponent; if the resource key is missing,
            // TryFindResource returns null and the style is cleared.
            Style = (Style)TryFindResource("PlainWindowStyle");
            InitializeComponent();
        }

        public void SetMainMenu(UIElement menu)
        {
            // The built-in menu is collapsed even when menu is null, so passing null removes any
            // menu.
            MainMenu.Visibility = Visibility.Collapsed;
            MainMenuHost.Children.Clear();
            if (menu != null)
            {
                MainMenuHost.Children.Add(menu);
            }
        }
    }
}
