/*
 * Popup view that only loads its markup and leaves DataContext to be inherited or set by its
 * owner.
 */
using System.Windows.Controls;
using Views;

namespace Views
{
    public sealed partial class NotificationPopup : System.Windows.Controls.UserControl
    {
        public NotificationPopup()
        {
            InitializeComponent();
        }
    }
}
