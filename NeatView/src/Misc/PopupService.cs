/*
 * Returns the popup overlay, or null when the main window is not a TabbedWindow.
 */
using NeatView.Views;
using System.Windows;

namespace NeatView.Misc
{
    public static class PopupService
    {
        public static PopupOverlay GetOverlay()
        {
            return (Application.Current.MainWindow as TabbedWindow)?.PopupOverlay;
        }
    }
}
