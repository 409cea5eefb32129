using Notifications.Wpf.Controls;
using System.Windows;

namespace NeatView.Misc
{
    /// <summary>
    /// A borderless, fully transparent owner window whose only job is to host
    /// a NotificationArea for toast notifications.
    /// </summary>
    public class ToastOverlayWindow : Window
    {
        public const string AreaName = "GlobalToastArea";

        private static ToastOverlayWindow _instance;

        /// <summary>
        /// The constructor is private so only Ensure creates the single instance.
        /// </summary>
        private ToastOverlayWindow()
        {
            this.WindowStyle = WindowStyle.None;
            // WPF requires WindowStyle.None together with AllowsTransparency, set before the
            // window is shown.
            this.AllowsTransparency = true;
            this.Background = null; // clean transparent
            this.ShowInTaskbar = false;
            // The window is neither activated nor focusable, so a toast never steals focus from
            // the application.
            this.ShowActivated = false;
            this.Focusable = false;
            this.ResizeMode = ResizeMode.NoResize;
            this.Topmost = true;
            this.Title = "ToastOverlay";
            this.Content = new NotificationArea
            {
                Name = AreaName,
                Position = NotificationPosition.BottomRight,
                MaxItems = 4
            };
        }

        /// <summary>
        /// Creates and shows the overlay on first call, sizes it to the primary work area
        /// and returns the NotificationArea's Name.
        /// </summary>
        public static string Ensure()
        {
            if (_instance == null)
            {
                _instance = new ToastOverlayWindow();
                // A closed window cannot be shown again, so clearing the field lets the next call
                // build a new one.
                _instance.Closed += (_, __) => _instance = null;
                _instance.Show();
            }
            else if (!_instance.IsVisible)
            {
                _instance.Show();
            }

            // Cover the primary monitor's work area (excludes the taskbar).
            Rect wa = SystemParameters.WorkArea;
            _instance.Left = wa.Left;
            _instance.Top = wa.Top;
            _instance.Width = wa.Width;
            _instance.Height = wa.Height;
            // Toggling Topmost off and on re-asserts the z-order above windows that became topmost
            // later.
            _instance.Topmost = false;
            _instance.Topmost = true;
            _instance.UpdateLayout();
            return AreaName;
        }
    }
}
