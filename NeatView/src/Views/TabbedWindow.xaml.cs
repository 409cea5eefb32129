/*
 * Tabbed main window with custom chrome that creates its message window in the constructor and is
 * styled and built in Init. AddTab fills it with one fixed tab and hides the menus. SetMainMenu
 * swaps a caller-provided menu into the host panel.
 */
using NeatView.Controls;
using NeatView.Controls.TabsControl;
using NeatView.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;

namespace NeatView.Views
{
    public partial class TabbedWindow : CustomChromeWindow
    {
        public TabbedWindow()
        {
            MsgWnd = new MsgWnd(this);
            MsgWnd.Show();
            MsgWnd.Hide();
        }

        public void Init(TabbedWindowViewModel viewModel)
        {
            DataContext = viewModel;
            viewModel.OnMainWindowInit(this);
            Style = (Style)TryFindResource("MainApplicationWindowStyle");
            InitializeComponent();
        }

        /// <summary>
        /// Re-applies the style and runs InitializeComponent itself, so it can serve a window on
        /// which Init was not called. It then turns off adding tabs, so only tabs added through
        /// code appear.
        /// </summary>
        public void AddTab(ChromeTabItem chromeTabItem)
        {
            Style = (Style)TryFindResource("MainApplicationWindowStyle");
            InitializeComponent();
            TabControl.CanAddTab = false;
            TabControl.Items.Add(chromeTabItem);
            MainMenu.Visibility = Visibility.Collapsed;
            MainMenuHost.Visibility = Visibility.Collapsed;
        }

        public void SetMainMenu(UIElement menu)
        {
            // Only the built-in menu is collapsed here; MainMenuHost keeps whatever visibility
            // AddTab left.
            MainMenu.Visibility = Visibility.Collapsed;
            MainMenuHost.Children.Clear();
            if (menu != null)
            {
                MainMenuHost.Children.Add(menu);
            }
        }
    }
}
