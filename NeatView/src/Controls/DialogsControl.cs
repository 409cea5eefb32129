using System.Windows.Controls;

namespace NeatView.Controls
{
    /// <summary>
    /// Hosts stacked dialog overlays: each Create adds a new SubDialogOverlay layer on top, and
    /// disposing that overlay removes its layer again.
    /// </summary>
    public class DialogsControl : UserControl
    {
        private readonly Grid _layers = new Grid();

        public DialogsControl()
        {
            Content = _layers;
        }

        public SubDialogOverlay Create()
        {
            var overlay = new SubDialogOverlay { DisposeCallback = o => _layers.Children.Remove(o) };
            _layers.Children.Add(overlay);
            return overlay;
        }
    }
}
