/*
 * Refreshes the main window's bound Title from its source; a null app, window or binding skips it.
 */
using System.Windows;

namespace NeatView.Extent
{
    public static class MiscExtensions
    {
        public static void UpdateWindowTitle(this Application app)
        {
            app?.MainWindow?.GetBindingExpression(Window.TitleProperty)?.UpdateTarget();
        }
    }
}
