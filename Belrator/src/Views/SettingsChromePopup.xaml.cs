/*
 * Code-behind for the settings popup, which has no DataContext of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Views
{
    /// <summary>
    /// Interaction logic for SettingsChromePopup.xaml
    /// </summary>
    public sealed partial class SettingsChromePopup : UserControl
    {
        public SettingsChromePopup()
        {
            InitializeComponent();
        }
    }
}
